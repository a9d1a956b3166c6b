/*
 * Converts between raw DER bytes and PEM text. Encode wraps the Base64 form in BEGIN/END lines
 * carrying the label and breaks it into 64-character lines. Decode joins the Base64 lines found
 * between BEGIN and END markers and decodes them.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Tools
{
    internal class PemConverter
    {
        public static string Encode(byte[] data, string label)
        {
            string base64 = Convert.ToBase64String(data);
            var sb = new StringBuilder();
            sb.Append($"-----BEGIN {label}-----\n");
            // E.g. 100 bytes give 136 Base64 characters, written as lines of 64, 64 and 8.
            for (int i = 0; i < base64.Length; i += 64)
            {
                sb.Append(base64.Substring(i, Math.Min(64, base64.Length - i)));
                sb.Append('\n');
            }
            sb.Append($"-----END {label}-----\n");
            return sb.ToString();
        }

        public static byte[] Decode(string pem)
        {
            // Labels are not checked, and the lines of every BEGIN/END block are joined into one
            // byte array. A trailing \r from CRLF text stays on each line, but it is whitespace
            // that Convert.FromBase64String skips.
            var lines = pem.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            var base64 = new StringBuilder();
            bool inData = false;
            foreach (var line in lines)
            {
                if (line.StartsWith("-----BEGIN "))
                {
                    inData = true;
                    continue;
                }
                if (line.StartsWith("-----END "))
                {
                    inData = false;
                    continue;
                }
                if (inData)
                {
                    base64.Append(line);
                }
            }
            return Convert.FromBase64String(base64.ToString());
        }
    }
}
