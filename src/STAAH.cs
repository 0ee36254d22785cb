/*
 * Sends an empty OTA hotel product request as getStaticData; the room codes go to output.
 */
using webServices;

namespace STAAH
{
	public class STAAHInterface
	{
		public void getStatic(string output)
		{
			webService.getRoomCodes("<OTA_HotelProductRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\"/>", "getStaticData", output);
		}
	}
}
