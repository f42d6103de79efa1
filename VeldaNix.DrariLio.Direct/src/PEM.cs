using System.IO;

using System;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct
{
	public static class PEM
	{
		public static string Create(string pemHeader, byte[] rawContent)
		{
			return "" +
				"-----BEGIN " + pemHeader + "-----\n" +
				StrUtils.Base64Encode(rawContent, 64) +
				"\n-----END " + pemHeader + "-----";
		}

		/// <summary>
		/// Extracts a PEM token from a larger string
		/// </summary>
		/// <param name="input">The string which may contain ANY data, including a PEM token</param>
		/// <param name="pemHeader">The PEM token to extract</param>
		/// <param name="keepHeader">If true, the PEM token markers (BEGIN/END PEM) are kept in the result, otherwise just the data between the markers</param>
		/// <returns>The PEM token, null if the input is null, or "" if either marker can't be found</returns>
		internal static string Extract(string input, string pemHeader, bool keepHeader = false)
		{
			if (input == null)
				return null;

			string output = input;
			string begin = "-----BEGIN " + pemHeader + "-----";
			int pos = output.IndexOf(begin);
			if (pos < 0)
				return "";

			output = output.Substring(pos + begin.Length);

			string end = "-----END " + pemHeader + "-----";
			int next = output.IndexOf(end);
			if (next < 0)
				return "";

			output = output.Substring(0, next);

			if (keepHeader)
				output = begin + output + end;

			return output;
		}

		/// <summary>
		/// Read a PEM-formatted file
		/// </summary>
		/// <param name="FileName">Name of the file to read</param>
		/// <param name="pemHeader">The PEM token to read</param>
		/// <returns>The raw content of the token (binary form), or null if the token is not found</returns>
		internal static byte[] ReadPem(string FileName, string pemHeader)
		{
			string content = File.ReadAllText(FileName);

			content = content.Replace("\r", "");
			content = content.Replace("\n", "");
			content = content.Replace("\t", "");

			string prefix = "-----BEGIN " + pemHeader + "-----";
			int pos = content.IndexOf(prefix);
			if (pos < 0)
				return null;

			content = content.Substring(pos + prefix.Length);

			string suffix = "-----END " + pemHeader + "-----";
			int next = content.IndexOf(suffix);
			if (next < 0)
				return null;

			content = content.Substring(0, next);

			return StrUtils.Base64Decode(content);
		}
	}
}
