namespace Quatezo.Net
{
	/// <summary>
	/// Parses raw listing lines into the collection it was given.
	/// </summary>
	internal class FtpListParser
	{
		private readonly FtpFileInfoCollection _list;
		private readonly FtpListingCommand _listingCommand;

		public FtpListParser(FtpFileInfoCollection list, FtpListingCommand listingCommand)
		{
			_list = list;
			_listingCommand = listingCommand;
		}

		/// <summary>
		/// Adds the entry the line describes; lines that describe none, and names already in the
		/// collection, are passed over.
		/// </summary>
		public void ParseLine(string line)
		{
			FtpFileInfo info = FtpParseProvider.GetFileInfo(null, line, _listingCommand);
			if (info != null)
			{
				_list.AddIfAbsent(info);
			}
		}
	}
}
