using System;

namespace Quatezo.Net
{
	/// <summary>
	///     Contains information about the FTP directory listing event.
	/// </summary>
	[Serializable]
	public class FtpListingEventArgs : EventArgs
	{
		#region Constructors

		internal FtpListingEventArgs(FtpListingCommand listingCommand, string rawData, FtpFileInfo file)
		{
			_listingCommand = listingCommand;
			_rawData = rawData;
			// Goes through the settable property, so handlers may replace the entry before it is
			// added.
			File = file;
		}

		#endregion

		#region Fields and Properties

		/// <summary>
		/// Set by a handler to stop reading the rest of the listing.
		/// </summary>
		private bool _cancel;
		/// <summary>
		/// Set by a handler to leave only the current entry out; reading then continues.
		/// </summary>
		private bool _skip;
		private FtpFileInfo _file;
		private readonly FtpListingCommand _listingCommand;
		private readonly string _rawData;

		/// <summary>
		///     Gets or sets a value indicating whether the directory listing should be cancelled.
		/// </summary>
		/// <value>
		///     Gets or sets a value indicating whether the directory listing should be cancelled.
		/// </value>
		public bool Cancel
		{
			get { return _cancel; }
			set { _cancel = value; }
		}

		/// <summary>
		///     Gets or sets a value indicating whether the currently loaded file should be omitted from the collection being built.
		/// </summary>
		/// <value>
		///     Gets or sets a value indicating whether the currently loaded file should be omitted from the collection being built.
		/// </value>
		public bool Skip
		{
			get { return _skip; }
			set { _skip = value; }
		}

		/// <summary>
		///     Gets or sets the currently loaded file.
		/// </summary>
		public FtpFileInfo File
		{
			get { return _file; }
			set { _file = value; }
		}

		/// <summary>
		///     Gets the raw data from the FTP directory listing operation.
		/// </summary>
		public string RawData
		{
			get { return _rawData; }
		}

		/// <summary>
		///     Gets a value indicating the directory listing command that was executed.
		/// </summary>
		public FtpListingCommand ListingCommand
		{
			get { return _listingCommand; }            
        }

        #endregion
    }
}
