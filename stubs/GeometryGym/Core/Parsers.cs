// Replacement of the IFC library: GlobalId encoding and STEP value formatting helpers.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GeometryGym.Ifc
{
	public static class ParserIfc
	{
		private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
		public static string EncodeGuid(Guid guid)
		{
			string hex = guid.ToString("N");
			byte[] b = new byte[16];
			for (int i = 0; i < 16; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			var sb = new StringBuilder(22);
			sb.Append(Chars[b[0] / 64]).Append(Chars[b[0] % 64]);
			for (int i = 1; i < 16; i += 3)
			{
				int n = (b[i] << 16) | (b[i + 1] << 8) | b[i + 2];
				sb.Append(Chars[(n >> 18) & 63]).Append(Chars[(n >> 12) & 63]).Append(Chars[(n >> 6) & 63]).Append(Chars[n & 63]);
			}
			return sb.ToString();
		}
		public static Guid DecodeGlobalID(string globalId)
		{
			byte[] b = new byte[16];
			b[0] = (byte)(Chars.IndexOf(globalId[0]) * 64 + Chars.IndexOf(globalId[1]));
			for (int i = 1, c = 2; i < 16; i += 3, c += 4)
			{
				int n = 0;
				for (int k = 0; k < 4; k++) n = (n << 6) | Chars.IndexOf(globalId[c + k]);
				b[i] = (byte)(n >> 16); b[i + 1] = (byte)(n >> 8); b[i + 2] = (byte)n;
			}
			var sb = new StringBuilder();
			foreach (byte x in b) sb.Append(x.ToString("x2"));
			return new Guid(sb.ToString());
		}
		public static string HashGlobalID(string text)
		{
			using (var md5 = MD5.Create())
			{
				byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
				var sb = new StringBuilder();
				foreach (byte x in h) sb.Append(x.ToString("x2"));
				return EncodeGuid(new Guid(sb.ToString()));
			}
		}
	}
}

namespace GeometryGym.STEP
{
	public static class ParserSTEP
	{
		public static string DoubleToString(double d)
		{
			if (double.IsNaN(d)) return "$";
			if (double.IsPositiveInfinity(d)) return "1.E+300";
			if (double.IsNegativeInfinity(d)) return "-1.E+300";
			string s = d.ToString("R", CultureInfo.InvariantCulture);
			int e = s.IndexOf('E');
			string mant = e < 0 ? s : s.Substring(0, e), exp = e < 0 ? "" : s.Substring(e);
			if (!mant.Contains(".")) mant += ".";
			return mant + exp;
		}
		public static string Encode(string s)
		{
			if (s == null) return "$";
			var sb = new StringBuilder("'");
			foreach (char c in s)
			{
				if (c == '\'') sb.Append("''");
				else if (c == '\\') sb.Append("\\\\");
				else if (c < 32 || c > 126) sb.Append("\\X2\\").Append(((int)c).ToString("X4")).Append("\\X0\\");
				else sb.Append(c);
			}
			return sb.Append('\'').ToString();
		}
		// Decodes the content of a STEP string (without the quotes).
		public static string Decode(string s)
		{
			if (s.IndexOf('\\') < 0 && s.IndexOf("''") < 0) return s;
			var sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\'' && i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i++; }
				else if (c == '\\' && i + 1 < s.Length)
				{
					char n = s[i + 1];
					if (n == '\\') { sb.Append('\\'); i++; }
					else if (n == 'X' && i + 2 < s.Length && s[i + 2] == '\\' && i + 4 < s.Length)
					{ sb.Append((char)Convert.ToInt32(s.Substring(i + 3, 2), 16)); i += 4; }
					else if (n == 'X' && i + 3 < s.Length && (s[i + 2] == '2' || s[i + 2] == '4') && s[i + 3] == '\\')
					{
						int w = s[i + 2] == '2' ? 4 : 8, j = i + 4;
						while (j + w <= s.Length && s[j] != '\\')
						{
							int cp = Convert.ToInt32(s.Substring(j, w), 16);
							sb.Append(char.ConvertFromUtf32(cp));
							j += w;
						}
						i = s.IndexOf("\\X0\\", j) >= 0 ? s.IndexOf("\\X0\\", j) + 3 : j;
					}
					else if (n == 'S' && i + 3 < s.Length && s[i + 2] == '\\') { sb.Append((char)(s[i + 3] + 128)); i += 3; }
					else if (n == 'P' && i + 3 < s.Length && s[i + 3] == '\\') i += 3;
					else sb.Append(c);
				}
				else sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
