using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace taltarex.Downloader.UI.Search
{
	/// <summary>
	/// Represents fixer that fixes xml tags to avoid XmlExceptions.
	/// Add attribute on tag start position or remove that tag.
	/// </summary>
	class XmlFixerStreamReader : StreamReader
	{
		/// <summary>
		/// The modes (beside the plain stream reader) by which potentially 
		/// wrong xml tags can be corrected.
		/// </summary>
		[Flags]
		public enum FixMode 
		{
			/// <summary>
			/// Does not change anything.
			/// </summary>
			None = 0x00,

			/// <summary>
			/// This mode replaces first digits of names inside a tag by lower case letters.
			/// For example, &lt;9tag&gt; will be replaced by &lt;jtag&gt;.
			/// </summary>
			ReplaceFirstDigitsByLetters = 0x01,

			/// <summary>
			/// Converts every upper case letter of names inside a tag to its lower case variant.
			/// </summary>
			ToLowerCase = 0x02,
		}

		/// <summary>
		/// Fixer state. 
		/// </summary>
		enum State
		{
			Idle,
			FixNameFirst,
			FixName,
			SkipString,
			SkipTag,
		}

		/// <summary>
		/// Current state of the fixer.
		/// </summary>
		State _state = State.Idle;
		/// <summary>
		/// Number of currently open tags. 
		/// Turns -1 when a second opening tag or an unmatched closing tag is met,
		/// then the fixer stops changing anything.
		/// </summary>
		int _openTagCounter = 0;
		
		/// <summary>
		/// If true, a peeked char is stored and is returned by the next read.
		/// </summary>
		bool _thereIsPeeked = false;
		/// <summary>
		/// Stores char provided by xml stream reader.
		/// </summary>
		char _peekedChar = '\0';

        /// <summary>
        /// Both fixes are on by default; set to None to pass text through unchanged apart from
        /// control chars.
        /// </summary>
        public FixMode fixMode = FixMode.ReplaceFirstDigitsByLetters | FixMode.ToLowerCase;

        public XmlFixerStreamReader(Stream stream)
            : base(stream)
        {
            
        }		

		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path)
			: base(path)
		{

		}

        public XmlFixerStreamReader(Stream stream, bool detectEncodingFromByteOrderMarks)
            : base(stream, detectEncodingFromByteOrderMarks)
        {          
        }

		public XmlFixerStreamReader(Stream stream, Encoding encoding)
			: base(stream, encoding)
		{
		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path, bool detectEncodingFromByteOrderMarks)
			: base(path, detectEncodingFromByteOrderMarks)
		{
		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path, Encoding encoding)
			: base(path, encoding)
		{
		}

		public XmlFixerStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks)
			: base(stream, encoding, detectEncodingFromByteOrderMarks)
		{
		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks)
			: base(path, encoding, detectEncodingFromByteOrderMarks)
		{
		}

		public XmlFixerStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize)
			: base(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize)
		{

		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize)
			: base(path, encoding, detectEncodingFromByteOrderMarks, bufferSize)
		{

		}

		/// <summary>
		/// Resets the fixer to initial state.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Reset first, so the state of a disposed reader is never carried over.
			ResetFixer();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Peeks the only next char of xml file and tries to alter
		/// it if needed by state machine rules.
		/// </summary>
		/// <returns>The next char in a stream or -1 if stream is ended.</returns>
		[SecuritySafeCritical]
		public override int Peek()
		{
			// Peek fixes the char without consuming it. The fixed char is stored and returned by
			// the next read, which then does not advance the state machine a second time.
			int ch = base.Peek();

			if (ch >= 0)
				FixLetter(ref ch, false);

			return ch;
		}

		/// <summary>
		/// Reads the only next char of xml file and tries to alter
		/// it if needed by state machine rules.
		/// </summary>
		/// <returns></returns>
		[SecuritySafeCritical]
		public override int Read()
		{
			int ch = base.Read();

			if (ch >= 0)
				FixLetter(ref ch, true);

			return ch;
		}

		[SecuritySafeCritical]
		public override int Read([In, Out] char[] buffer, int index, int count)
		{
			int n = base.Read(buffer, index, count);

			for (int i = 0; i < n; i++)
				FixLetter(ref buffer[index + i], true);

			return n;
		}

		[SecuritySafeCritical]
		public override string ReadLine()
		{
			string line = base.ReadLine();
			if (line == null)
				return null;

			char[] buffer = line.ToCharArray();

			for (int i = 0; i < buffer.Length; i++)
				FixLetter(ref buffer[i], true);

			return new string(buffer);
		}

		[SecuritySafeCritical]
		public override string ReadToEnd()
		{
			char[] buffer = base.ReadToEnd().ToCharArray();

			for (int i = 0; i < buffer.Length; i++)
				FixLetter(ref buffer[i], true);

			return new string(buffer);
		}

		/// <summary>
		/// Sets fixer to its initial state.
		/// </summary>
		public void ResetFixer()
		{
			_state = State.Idle;
			_openTagCounter = 0;
			_thereIsPeeked = false;
			_peekedChar = '\0';
		}

		void FixLetter(ref char ch, bool consume)
		{
			// Once the counter is -1, everything passes through unchanged until ResetFixer.
			if (_openTagCounter < 0)
				return;

			// Check if there was a peek before getting new 
			// char from stream. We ignore current char from 
			// xml reader here and return the old one. 
			// It has been fixed before already..Or maybe not, 
			// in the last case it is considered as correct 
			// -- just let's return, okay?
			if (_thereIsPeeked)
			{
				ch = _peekedChar;
				if (consume)
					_thereIsPeeked = false;

				return;
			}

			// Control chars other than newline become spaces; for example "\r\n" becomes " \n".
			// This includes tab.
			if (ch < ' ' && ch != '\n')
				ch = ' ';

			if (ch == '<')
			{
				_openTagCounter++;

				// peek counter blow up, boy!
				if (_openTagCounter > 1)
				{
					_openTagCounter = -1;
					return;
				}
			}
			else if (ch == '>')
			{
				_openTagCounter--;

				if (_openTagCounter < 0)
				{
					_openTagCounter = -1;
					return;
				}

				// A closing '>' ends any skip or name state, so the next tag starts fresh.
				_state = State.Idle;
			}

			// Skip tags those open-counter != 1
			else if (_openTagCounter == 1)
			{
				switch (_state)
				{
					case State.SkipTag:
						break;

					case State.Idle:
					case State.FixNameFirst:
						// Between names, whitespace, '/' and '=' are passed over, and a quote
						// starts an attribute value that is skipped up to the closing quote.
						if (_state == State.Idle)
						{
							if (char.IsWhiteSpace(ch) || ch == '/' || ch == '=')
							{
								break;
							}
							if (ch == '"')
							{
								_state = State.SkipString;
								break;
							}
						}

						// First char of a name: a digit becomes a letter, uppercase becomes
						// lowercase, and an invalid start leaves the rest of the tag untouched.
						// For example, <9Tag x="1"> becomes <jtag x="1">.
						_state = State.FixName;
						if ((fixMode & FixMode.ReplaceFirstDigitsByLetters) == FixMode.ReplaceFirstDigitsByLetters && char.IsDigit(ch))
						{
							// 'a' - '0' is (int)49 0x31, so digits turn into lower case letters
							ch = (char)(ch + 49);
						}
						else if ((fixMode & FixMode.ToLowerCase) == FixMode.ToLowerCase && char.IsUpper(ch))
						{
							ch = char.ToLower(ch);
						}
						else if (!IsValidFirstTagNameLetter(ch))
						{
							_state = State.SkipTag;
						}
						break;

					case State.FixName:
						if ((fixMode & FixMode.ToLowerCase) == FixMode.ToLowerCase && char.IsUpper(ch))
						{
							ch = char.ToLower(ch);
						}
						else if (char.IsWhiteSpace(ch) || ch == '=')
						{
							_state = State.Idle;
						}
						else if (ch == '/') // tag-end '/'
						{
							_state = State.SkipTag;
						}
						else if (!IsValidTagNameLetter(ch))
						{
							_state = State.SkipTag;
						}
						break;

					case State.SkipString:
						if (ch == '"')
							_state = State.Idle;
						break;
				}
			}

			// A peeked char is remembered already fixed, so the following Read returns exactly
			// what Peek showed.
			if (consume)
				_thereIsPeeked = false;
			else
			{
				_thereIsPeeked = true;
				_peekedChar = ch;
			}
		}

		/// <summary>
		/// Uses char fixing rules to adjust the char. In some cases char is not 
		/// fixed, what means that it is correct already, as far as fixer thinks..
		/// </summary>
		/// <param name="ch">The suspect char is to be fixed if it fits fix conditions.</param>
		/// <param name="consume">
		/// If this mode is on, letter is fixed as if it had been read. When 
		/// denying consuming, fixer is simulating the Peek method. This is to 
		/// simulate Peek method.
		/// </param>
		void FixLetter(ref int ch, bool consume)
		{
			// Only called with ch >= 0, so the cast to char does not lose an end-of-stream -1.
			char ch_ = (char)ch;
			FixLetter(ref ch_, consume);
			ch = ch_;
		}

		bool IsValidFirstTagNameLetter(char ch)
		{
			return char.IsLetter(ch) || ch == '_' || ch == ':';
		}

		bool IsValidTagNameLetter(char ch)
		{
			return IsValidFirstTagNameLetter(ch) || char.IsDigit(ch) || ch == '-' || ch == '.';
		}
	}
}
