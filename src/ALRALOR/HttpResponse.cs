/*
 * Plain data holder for the outcome of one HTTP request task, with no behavior.
 */
namespace ALRALOR
{
	public class HttpResponse
	{
		public bool bSuc;
		public long lResultCode;
		public byte[] aContent;
		public int nContentLen;
		public string szReqTaskGuid = string.Empty;
		public string szErrorStr = string.Empty;
	}
}
