// Stand-in for the sync server (not the real product): a small multipart/form-data reader for
// the two upload calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace StubServer
{
    public class MultipartPart
    {
        public string Name;
        public string FileName;
        public string ContentType;
        public byte[] Data;

        public string Text => Encoding.UTF8.GetString(Data);
    }

    public static class Multipart
    {
        private static readonly Regex ParamRegex = new Regex("([A-Za-z_*-]+)\\s*=\\s*(\"(?:[^\"\\\\]|\\\\.)*\"|[^;]*)");

        /// <summary>The boundary of a multipart/form-data content type, or null.</summary>
        public static string GetBoundary(string contentType)
        {
            if (contentType == null || !contentType.TrimStart().StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string b;
            return HeaderParams(contentType).TryGetValue("boundary", out b) && b.Length > 0 ? b : null;
        }

        public static List<MultipartPart> Parse(byte[] body, string boundary)
        {
            var parts = new List<MultipartPart>();
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] nextDelimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int pos = IndexOf(body, delimiter, 0);
            if (pos < 0)
            {
                return parts;
            }
            pos += delimiter.Length;
            while (pos + 1 < body.Length && !(body[pos] == '-' && body[pos + 1] == '-'))
            {
                // Rest of the delimiter line (transport padding, then CRLF).
                int lineEnd = IndexOf(body, new byte[] { 13, 10 }, pos);
                if (lineEnd < 0)
                {
                    break;
                }
                int headerStart = lineEnd + 2;
                int contentStart;
                string headers;
                if (headerStart + 1 < body.Length && body[headerStart] == 13 && body[headerStart + 1] == 10)
                {
                    headers = "";
                    contentStart = headerStart + 2;
                }
                else
                {
                    int he = IndexOf(body, headerEnd, headerStart);
                    if (he < 0)
                    {
                        break;
                    }
                    headers = Encoding.UTF8.GetString(body, headerStart, he - headerStart);
                    contentStart = he + 4;
                }
                int end = IndexOf(body, nextDelimiter, contentStart);
                if (end < 0)
                {
                    break;
                }
                var part = new MultipartPart { Data = new byte[end - contentStart] };
                Buffer.BlockCopy(body, contentStart, part.Data, 0, part.Data.Length);
                ReadHeaders(headers, part);
                parts.Add(part);
                pos = end + nextDelimiter.Length;
            }
            return parts;
        }

        private static void ReadHeaders(string headers, MultipartPart part)
        {
            foreach (var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    part.ContentType = value;
                }
                else if (name.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                {
                    var p = HeaderParams(value);
                    string v;
                    part.Name = p.TryGetValue("name", out v) ? v : null;
                    part.FileName = p.TryGetValue("filename", out v) ? v : null;
                    if (p.TryGetValue("filename*", out v) && v.IndexOf("''", StringComparison.Ordinal) >= 0)
                    {
                        part.FileName = Uri.UnescapeDataString(v.Substring(v.IndexOf("''", StringComparison.Ordinal) + 2));
                    }
                }
            }
        }

        /// <summary>name=value parameters of a header value; quotes removed, names lower-cased.</summary>
        private static Dictionary<string, string> HeaderParams(string value)
        {
            var result = new Dictionary<string, string>();
            foreach (Match m in ParamRegex.Matches(value))
            {
                string v = m.Groups[2].Value.Trim();
                if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
                {
                    v = Regex.Replace(v.Substring(1, v.Length - 2), "\\\\(.)", "$1");
                }
                result[m.Groups[1].Value.ToLowerInvariant()] = v;
            }
            return result;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = Math.Max(start, 0); i <= data.Length - pattern.Length; i++)
            {
                if (data[i] != pattern[0])
                {
                    continue;
                }
                int j = 1;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
