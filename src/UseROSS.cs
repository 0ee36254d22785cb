/*
 * Sends an empty OTA descriptive info request as getRoomTypes; the room codes go to output.
 */
using webServices;

namespace UseROSS
{
	public class UseROSS
	{
		public void getRoomCodes(string output)
		{
			webService.getRoomCodes("<OTA_HotelDescriptiveInfoRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\"/>", "getRoomTypes", output);
		}
	}
}
