using System.IO;

namespace WELRAREX.Models
{
    /// <summary>
    /// Sends the whole text of a file through a StreamString wrapper.
    /// </summary>
    public class ReadFileToStream
    {
        private string fn;               // Filename
        private StreamString ss;        // Stream wrapper

        public ReadFileToStream(StreamString str, string filename)
        {
            fn = filename;
            ss = str;
        }

        public void Start()
        {
            // Reads the entire file into memory, so large files cost their full size in memory.
            string contents = File.ReadAllText(fn);

            ss.WriteString(contents);
        }
    }
}
