/*
 * Reads the whole file as text when Start is called and writes it to the wrapped StreamString in
 * one WriteString call.
 */
using System.IO;

namespace WELRAREX.Models
{
    public class ReadFileToStream
    {
        private string _fileName;
        private StreamString _streamString;

        public ReadFileToStream(StreamString streamString, string filename)
        {
            _fileName = filename;
            _streamString = streamString;
        }

        public void Start()
        {
            _streamString.WriteString(File.ReadAllText(_fileName));
        }
    }
}
