namespace SelroLix.VSPC
{
	internal class Consts
	{
		/// <summary>
		/// Fixed length, in characters, of the application path buffers in VELTEREX_APP.
		/// </summary>
		public const int MAX_PATH = 260;	
	}
}
