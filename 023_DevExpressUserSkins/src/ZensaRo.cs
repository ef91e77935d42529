/*
 * Exposes two read-only properties, each giving a fixed pair of skin text strings.
 */
namespace DevExpress.UserSkins {
	using System.Drawing.Imaging;
	using System.Windows.Forms;

	public class ZensaRo {
		public ZensaRo() { 
		}
		/// <summary>
		/// Each read builds a new two-element array, so changes a caller makes never reach later
		/// reads.
		/// </summary>
		public string[] SkinInfo1 {
			get { 
				return new string[] { "Brabefen 2012", "brabefen 2012."};
			}
		}
		public string[] SkinInfo2 {
			get { 
				return new string[] { "Brabefen 2014", "brabefen 2014."};
			}
		}
	}
}
