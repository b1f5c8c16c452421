#region

using System;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	///     Contains information about an FTP response.
	/// </summary>
	[Serializable]
	public class FtpResponse
	{
		#region Constructors

		internal FtpResponse()
		{
		}

		internal FtpResponse(int code, string infoText, string rawResponse)
		{
			if (code < 100 || code >= 600)
			{
				throw new ArgumentOutOfRangeException("code", code, "Argument is out of range of valid values.");
			}

			_code = code;
			// The first digit of the code; for example, 226 gives 2 and 550 gives 5.
			_replyCategory = _code / 100;
			_infoText = infoText;
			_rawResponse = rawResponse;
		}

		#endregion

		#region Methods

		internal FtpResponse Copy()
		{
			// 200 is passed only to get past the range check; the real code is set right after, so
			// codes outside 100 to 599 can be copied.
			var response = new FtpResponse(200, _infoText, _rawResponse);
			response._code = _code;
			response._replyCategory = _code / 100;
			return response;
		}

		internal void Reset()
		{
			_code = 0;
			_replyCategory = 0;
			_infoText = null;
			_rawResponse = null;
		}

		internal void ParseStatusLine(string response, int pos)
		{
			try
			{
				// The first three characters must be digits; any failure here, including pos below
				// 4, is reported as an invalid response.
				_code = int.Parse(response.Substring(0, 3));
				_replyCategory = _code / 100;

				_infoText = response.Substring(4, pos - 4).Trim();
				_rawResponse = null;
			}
			catch
			{
				throw new FtpException("Invalid FTP code.", FtpExceptionStatus.InvalidResponse);
			}

			if (_code < 100 || _code >= 600)
			{
				throw new FtpException(
					string.Format("Invalid FTP response ({0}).", _code), FtpExceptionStatus.InvalidResponse);
			}
		}

		internal void SetMultilineResponse(string response, int pos)
		{
			// Skips the code and separator at pos (four characters) and the final two characters,
			// taken to be the CRLF. For example, with pos 0 and "226 Done\r\n" (length 10) this
			// gives "Done".
			_infoText = response.Substring(pos + 4, response.Length - pos - 6);
			_rawResponse = response;
		}

		#endregion

		#region Fields and Properties

		private int _code;
		internal int _replyCategory;
		private string _infoText;
		private string _rawResponse;

		/// <summary>
		///     Gets the FTP status Code sent by the server.
		/// </summary>
		public int Code
		{
			get { return _code; }
		}

		/// <summary>
		///     Gets the FTP status text message.
		/// </summary>
		public string InfoText
		{
			get { return _infoText; }
		}

		/// <summary>
		///     Gets the raw FTP response sent by the server.
		/// </summary>
		public string RawResponse
		{
			// If the server's raw text was not kept, it is rebuilt from code and text, e.g. "226
			// Done\r\n", and cached.
			get { return _rawResponse ?? (_rawResponse = _code + " " + _infoText + "\r\n"); }
		}

		/// <summary>
		///     Gets the reply class: the first digit of the code.
		/// </summary>
		public int CodeGroup
		{
			get { return _replyCategory; }
		}

		/// <summary>
		///     Gets the reply class as an FtpInfoType.
		/// </summary>
		public FtpInfoType InfoType
		{
			get { return (FtpInfoType)_replyCategory; }
		}

		/// <summary>
		///     Gets the reply class as an FtpResponseType.
		/// </summary>
		public FtpResponseType ResponseType
		{
			get { return (FtpResponseType)_replyCategory; }
		}

		/// <summary>
		///     Gets the reply class as an FtpResponseType.
		/// </summary>
		public FtpResponseType Type
		{
			get { return (FtpResponseType)_replyCategory; }
		}

		#endregion
	}
}
