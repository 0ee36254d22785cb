/*
 * Sends an empty OTA room list request as RoomList; the room codes go to output.
 */
using webServices;

namespace Update247
{
	public class Update247
	{
		public void getRoomCodes(string output)
		{
			webService.getRoomCodes("<OTA_HotelRoomListRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\"/>", "RoomList", output);
		}
	}
}
