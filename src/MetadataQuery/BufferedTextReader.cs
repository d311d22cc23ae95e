/*
 * Wraps a TextReader with a character queue to give one-character lookahead while counting
 * consumed characters, which the tokeniser uses to record each token's position.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    internal class BufferedTextReader
    {
        private readonly TextReader _textReader;
        private Queue<char> _charBuffer;

        /// <summary>
        /// Zero-based index of the last character returned by Read; it starts at -1, so after the
        /// first character is read it is 0. Peek never changes it.
        /// </summary>
        public int CharPosition { get; private set; }

        private int BUFFER_LENGTH = 50;

        public BufferedTextReader(TextReader text_reader)
        {
            _textReader = text_reader;
            _charBuffer = new Queue<char>(BUFFER_LENGTH);
            CharPosition = -1;
        }

        /// <summary>
        /// Refills only when the queue is empty, reading up to 50 characters; returns false only
        /// when the underlying reader is exhausted and nothing is queued.
        /// </summary>
        private bool EnsureBuffer()
        {
            while (_charBuffer.Count < BUFFER_LENGTH)
            {
                int next_char = _textReader.Read();
                if (next_char == -1)
                {
                    return _charBuffer.Any();
                }
                _charBuffer.Enqueue((char)next_char);
            }

            return true;
        }

        public bool Peek(out char next_char)
        {
            if (_charBuffer.Count == 0 && !EnsureBuffer())
            {
                next_char = '\0';
                return false;
            }

            next_char = _charBuffer.Peek();
            return true;
        }

        public bool Read(out char next_char)
        {
            if (_charBuffer.Count == 0 && !EnsureBuffer())
            {
                next_char = '\0';
                return false;    
            }

            next_char = _charBuffer.Dequeue();
            CharPosition++;
            return true;
        }
    }
}
