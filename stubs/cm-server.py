# Stand-in for the channel manager servers (LEVART, UseROSS, ResOnline, Update247, STAAH), which can't be had here.
# python3 stubs/cm-server.py PORT: on 127.0.0.1, answers each POST with an OTA_HotelAvailRS holding the rooms of
# rooms.csv (user,password,code,description) whose user and password match the Basic authorization, else Errors/Error.
import base64, csv, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from xml.sax.saxutils import escape, quoteattr

class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        auth = base64.b64decode(self.headers.get("Authorization", "")[6:]).decode()
        with open(os.path.join(os.path.dirname(__file__), "rooms.csv")) as f:
            rooms = "".join("<RoomType RoomTypeCode=%s><RoomDescription><Text>%s</Text></RoomDescription></RoomType>"
                            % (quoteattr(r[2]), escape(r[3])) for r in csv.reader(f) if ":".join(r[:2]) == auth)
        body = "<RoomStays><RoomStay><RoomTypes>%s</RoomTypes></RoomStay></RoomStays>" % rooms if rooms else \
            "<Errors><Error>Wrong user or password</Error></Errors>"
        data = ('<OTA_HotelAvailRS xmlns="http://www.opentravel.org/OTA/2003/05">%s</OTA_HotelAvailRS>' % body).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.end_headers()
        self.wfile.write(data)

HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
