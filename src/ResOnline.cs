/*
 * Sends an empty OTA availability request as GetRoomCodes; the room codes go to output.
 */
using webServices;

namespace ResOnLine
{
	public class ResOnline
	{
		public void getRoomCodes(string output)
		{
			webService.getRoomCodes("<OTA_HotelAvailRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\"/>", "GetRoomCodes", output);
		}
	}
}
