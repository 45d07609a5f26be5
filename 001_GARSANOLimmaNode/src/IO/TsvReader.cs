/*
 * Reads a tab-separated file. The constructor opens it and takes the first line as the header, and
 * Register maps a header name to its column index. GetLines then lazily yields each remaining line
 * split on tabs, to be read through those columns. The reader owns the stream until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using GARSANO.LimmaNode.Extensions;

namespace GARSANO.LimmaNode.IO
{
    [Serializable]
    public class TsvReaderException : Exception
    {
        public TsvReaderException() { }
        public TsvReaderException(string message) : base(message) { }
        public TsvReaderException(string message, Exception inner) : base(message, inner) { }
        protected TsvReaderException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    public class TsvReader : IDisposable
    {
        public const char SEPARATOR = '\t';

        private StreamReader reader;

        public bool DataAvailable { get; private set; }
        public IEnumerable<string> Header { get; private set; }

        public TsvReader(string filename)
        {
            reader = new StreamReader(filename);
            // DataAvailable is set once here and records only whether the file had a header line;
            // it is not updated while lines are read.
            DataAvailable = !reader.EndOfStream;
            Header = DataAvailable ? GetNextLine() : Enumerable.Empty<string>();
        }

        string[] GetNextLine()
        {
            // Split keeps empty fields, so a\t\tb yields three values with an empty middle one.
            return reader.ReadLine().Split(SEPARATOR);
        }

        public TsvColumn Register(string name)
        {
            int index;
            // Returns null when the name is not in the header; with duplicate names the first one
            // wins.
            if (Header.IndexOf(name, out index))
            {
                return new TsvColumn(name, index);
            }
            else
            {
                return null;
            }
        }

        public IEnumerable<string[]> GetLines()
        {
            while (!reader.EndOfStream)
            {
                yield return GetNextLine();
            }
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    public class TsvColumn
    {
        public string Name { get; private set; }
        public int Index { get; private set; }

        public TsvColumn(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string GetValue(string[] data)
        {
            return data[Index];
        }
    }
}
