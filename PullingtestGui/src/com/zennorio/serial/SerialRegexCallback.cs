/*
 * Signature for handlers that receive each match and its reader.
 */
using System.Text.RegularExpressions;

namespace com.zennorio.serial
{
	public delegate void SerialRegexCallback(Match m, SerialPortRegexReader reader);
}
