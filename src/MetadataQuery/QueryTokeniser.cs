/*
 * Splits query text into tokens on demand for QueryParser, holding at most one pending token so
 * that Peek and Read give one token of lookahead. Whitespace separates tokens and is dropped; '('
 * and ')' are single-character group tokens; a double quote starts quoted text; a letter starts
 * unquoted text; any other character becomes a one-character Undefined token for the parser to
 * reject. Each token records its zero-based starting position from BufferedTextReader. Malformed
 * quoted or unquoted text throws a plain Exception rather than the parser's token exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    internal class QueryTokeniser
    {
        private BufferedTextReader _reader;
        private Queue<TokenMatch> _tokenBuffer;

        public QueryTokeniser(TextReader text_reader)
        {
            _reader = new BufferedTextReader(text_reader);
            _tokenBuffer = new Queue<TokenMatch>(1);
        }

        /// <summary>
        /// Called only when the token queue is empty, and it enqueues at most one token, so the
        /// queue never holds more than one entry; it returns false once only whitespace remains.
        /// </summary>
        private bool EnsureBuffer()
        {
            while (_reader.Peek(out char next_char))
            {
                switch (next_char)
                {
                    // whitespace
                    case '\t':
                    case '\r':
                    case '\n':
                    case ' ':
                        // skip whitespace and read the next character to begin next iteration correctly
                        _reader.Read(out char _);
                        break;

                    case '(':
                        _tokenBuffer.Enqueue(ReadStartGroup());
                        return true;

                    case ')':
                        _tokenBuffer.Enqueue(ReadEndGroup());
                        return true;

                    case '\"':
                        _tokenBuffer.Enqueue(ReadQuotedString());
                        return true;

                    default:
                        // char.IsLetter admits any Unicode letter, not only ASCII; digits and
                        // symbols fall to ReadUndefined, so a value such as 42 must be quoted.
                        if (char.IsLetter(next_char))
                        {
                            _tokenBuffer.Enqueue(ReadUnquotedString());
                        }
                        else
                        {
                            _tokenBuffer.Enqueue(ReadUndefined());
                        }
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Repeated Peek calls return the same token until Read consumes it; null means the end of
        /// input.
        /// </summary>
        public TokenMatch Peek()
        {
            if (_tokenBuffer.Count == 0 && !EnsureBuffer())
            {
                return null;
            }

            return _tokenBuffer.Peek();
        }

        public TokenMatch Read()
        {
            if (_tokenBuffer.Count == 0 && !EnsureBuffer())
            {
                return null; // reached the end of the query
            }

            return _tokenBuffer.Dequeue();
        }

        /// <summary>
        /// These checks back up the dispatch in EnsureBuffer, which calls this method only after
        /// peeking '('.
        /// </summary>
        private TokenMatch ReadStartGroup()
        {
            if (!_reader.Read(out char ch))
            {
                throw new Exception("Expecting character '(' but got end of stream");    
            }

            if (ch != '(')
            {
                throw new Exception(string.Format("Expecting character '(' for group start but found '{0}'", ch));
            }

            return new TokenMatch
            {
                Type = TokenType.StartGroup,
                CharPosition = _reader.CharPosition,
                Text = ch.ToString(),
                RawText = ch.ToString()
            };
        }

        private TokenMatch ReadEndGroup()
        {
            if (!_reader.Read(out char ch))
            {
                throw new Exception("Expecting character ')' but got end of stream");
            }
            if (ch != ')')
            {
                throw new Exception(string.Format("Expecting character ')' for group start but found '{0}'", ch));
            }

            return new TokenMatch
            {
                Type = TokenType.EndGroup,
                CharPosition = _reader.CharPosition,
                Text = ch.ToString(),
                RawText = ch.ToString()
            };
        }

        /// <summary>
        /// Text holds the content without the surrounding quotes, with each doubled quote collapsed
        /// to one, while RawText keeps every character as written: "say ""hi""" gives Text say
        /// "hi". Text is set only when a content character is read, so an empty quoted string ""
        /// leaves it null. Reaching the end before a closing quote throws.
        /// </summary>
        private TokenMatch ReadQuotedString()
        {
            if (!_reader.Read(out char next_char))
            {
                throw new Exception("Expecting quote character but got end of stream");   
            }
            if (next_char != '"')
            {
                throw new Exception(string.Format("Expecting quote character but found '{0}'", next_char));
            }

            // CharPosition is the index of the opening quote, which was read just above.
            var token = new TokenMatch
            {
                Type = TokenType.QuotedText,
                CharPosition = _reader.CharPosition,
                RawText = next_char.ToString()
            };

            while (_reader.Read(out next_char))
            {
                token.RawText += next_char;

                if (next_char == '"')
                {
                    // check for subsequent quote for escaping quotes
                    if (_reader.Peek(out char peek_char) && peek_char == '"')
                    {
                        _reader.Read(out next_char);
                        token.Text += next_char;
                        token.RawText += next_char;
                    }
                    else
                    {
                        return token;
                    }
                }
                else
                {
                    token.Text += next_char;
                }
            }

            throw new Exception("Expecting closing quote but got end of string");
        }

        /// <summary>
        /// Starts with a letter and runs until whitespace, a parenthesis or the end of input, so
        /// symbols are allowed after the first letter and "Title=x" is one token. A double quote
        /// inside throws. The ending character is only peeked, which leaves it for the next token.
        /// </summary>
        private TokenMatch ReadUnquotedString()
        {
            if (!_reader.Read(out char next_char))
            {
                throw new Exception("Expecting string literal but got end of stream");   
            }

            var token = new TokenMatch
            {
                Type = TokenType.Text,
                CharPosition = _reader.CharPosition,
                Text = next_char.ToString(),
                RawText = next_char.ToString()
            };

            while (_reader.Peek(out next_char))
            {
                switch (next_char)
                {
                    case '"':
                        throw new Exception("Unexpected quote in string literal");
                    case '\t':
                    case '\r':
                    case '\n':
                    case ' ':
                    case '(':
                    case ')':
                        return token;
                    default:
                        _reader.Read(out char _);
                        token.Text += next_char;
                        token.RawText += next_char;
                        break;
                }
            }

            return token;
        }

        /// <summary>
        /// Consumes only one character, so a run such as "=&gt;" becomes two Undefined tokens.
        /// </summary>
        private TokenMatch ReadUndefined()
        {
            if (!_reader.Read(out char next_char))
            {
                throw new Exception("Expecting undefined character but got end of stream");   
            }

            return new TokenMatch
            {
                Type = TokenType.Undefined,
                CharPosition = _reader.CharPosition,
                Text = next_char.ToString(),
                RawText = next_char.ToString()
            };
        }
    }
}
