/*
 * Formats a 12-digit UPC, so "012345678905" becomes "0-12345-67890-5".
 */
using System.Linq;

namespace WELVANIX.Common {
	public static class StringExtensions {
		public static string FormatUpc(this string upc) {
			// A null input, the wrong length or any non-digit returns the input unchanged.
			if(upc?.Length != 12 || !upc.All(char.IsAsciiDigit))
				return upc;
			return $"{upc[0]}-{upc[1..6]}-{upc[6..11]}-{upc[11]}";
		}
	}
}
