#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using Quatezo.IO;
using IFileInfo = Quatezo.IO.IFileInfo;
using IFileInfoCollection = Quatezo.IO.IFileInfoCollection;

#endregion

namespace Quatezo.Net
{
	/// <summary>
	///     Contains information about a specified set of files or directories.
	///     Implements the <see cref="IFileInfoCollection" />, <see cref="ICollection{FtpFileInfo}" /> and
	///     <see cref="System.Runtime.Serialization.ISerializable" />.
	/// </summary>
	[Serializable]
	public class FtpFileInfoCollection : IFileInfoCollection, ICollection<FtpFileInfo>, System.Runtime.Serialization.ISerializable
	{
		#region Fields

		private static IComparer s_defaultComparer;

		#endregion
		/// <summary>
		/// Maps each entry's Name to the same object held in _list; every mutating method updates
		/// both so lookups by name and by position stay consistent.
		/// </summary>
		private readonly Hashtable _fileIndex;
		/// <summary>
		/// Holds entries in insertion (or sorted) order; its SyncRoot is the lock object and the
		/// SyncRoot exposed to callers.
		/// </summary>
		private readonly ArrayList _list;
		/// <summary>
		/// Only exposed through IFileInfoCollection.UnfilteredCount and set by other code in this
		/// assembly; nothing in this class changes it.
		/// </summary>
		internal int _unfilteredCount;

		#region Constructors

		/// <summary>
		///     Initializes a new instance of the <see cref="FtpFileInfoCollection" /> class.
		/// </summary>
		public FtpFileInfoCollection()
		{
			_fileIndex = new Hashtable();
			_list = new ArrayList();
		}

		/// <summary>
		///     Initializes a new instance of the <see cref="FtpFileInfoCollection" /> class, containing elements copied from a
		///     <see cref="string" /> array.
		/// </summary>
		/// <param name="rawList">Array whose elements are to be added to the instance.</param>
		public FtpFileInfoCollection(string[] rawList) : this(rawList, FtpListingCommand.List)
		{
		}

		/// <summary>
		///     Initializes a new instance of the <see cref="FtpFileInfoCollection" /> class, containing elements copied from a
		///     <see cref="string" /> array.
		/// </summary>
		/// <param name="rawList">Array whose elements are to be added to the instance.</param>
		/// <param name="listingType">The listing command that was used to download this list.</param>
		public FtpFileInfoCollection(string[] rawList, FtpListingCommand listingType)
			: this()
		{
			if (rawList == null)
			{
				throw new ArgumentNullException("rawList");
			}

			// The parser is given this collection and adds entries to it as it reads each line, so
			// the collection fills while the loop runs.
			var parser = new FtpListParser(this, listingType);
			for (int i = 0; i < rawList.Length; i++)
			{
				parser.ParseLine(rawList[i]);
			}
		}

		private FtpFileInfoCollection(ArrayList list, Hashtable fileIndex)
		{
			_fileIndex = new Hashtable();
			_list = new ArrayList();

			// The clone shares no list with the source: Clone passes freshly cloned containers,
			// which still point to the same FtpFileInfo objects.
			_fileIndex = fileIndex;
			_list = list;
		}

		/// <summary>
		///     Initializes a new instance of the <see cref="FtpFileInfoCollection" /> class with serialized data.
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter = true)]
		public FtpFileInfoCollection(System.Runtime.Serialization.SerializationInfo info,
		                             System.Runtime.Serialization.StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			_fileIndex = new Hashtable();
			_list = new ArrayList();

			_fileIndex = new Hashtable();
			// Only the list is serialized; the name index is rebuilt below from its contents.
			_list = (ArrayList) info.GetValue("itemList", typeof (ArrayList));

			for (var fileCounter = 0; fileCounter < _list.Count; fileCounter++)
			{
				var file = (FtpFileInfo) _list[fileCounter];
				// If two entries share a name, the first keeps the index slot and the later one
				// stays only in the list, so this[string] returns the first.
				if (!_fileIndex.Contains(file.Name))
				{
					_fileIndex.Add(file.Name, file);
				}
			}
		}

		#endregion

		#region Methods

		/// <summary>
		///     Adds the <see cref="FtpFileInfo" /> into collection.
		/// </summary>
		/// <param name="item">Item to add.</param>
		public void Add(FtpFileInfo item)
		{
			lock (_list.SyncRoot)
			{
				if (item == null)
				{
					throw new ArgumentNullException("item");
				}
				// Names must be unique; without this check the Hashtable.Add below would throw
				// after the list had already grown and the two containers would disagree.
				if (_fileIndex.Contains(item.Name))
				{
					throw new ArgumentException(string.Format("The list already contains '{0}'.", item.Name));
				}

				_list.Add(item);
				_fileIndex.Add(item.Name, item);
			}
		}

		/// <summary>
		/// Takes no lock and does no null check; a null file throws on file.Name. A duplicate name
		/// is silently ignored, unlike Add.
		/// </summary>
		internal void AddIfAbsent(FtpFileInfo file)
		{
			if (!_fileIndex.Contains(file.Name))
			{
				_list.Add(file);
				_fileIndex.Add(file.Name, file);
			}
		}

		/// <summary>
		///     Creates a shallow copy of the current <see cref="FtpFileInfoCollection" />.
		/// </summary>
		/// <returns>
		///     Shallow copy of the current <see cref="FtpFileInfoCollection" />.
		/// </returns>
		public FtpFileInfoCollection Clone()
		{
			return new FtpFileInfoCollection((ArrayList) _list.Clone(),
			                                 (Hashtable) _fileIndex.Clone());
		}

		/// <summary>
		///     Removes all files from the <see cref="FtpFileInfoCollection" />.
		/// </summary>
		public void Clear()
		{
			_list.Clear();
			_fileIndex.Clear();
		}

		/// <summary>
		///     Determines whether a <see cref="FtpFileInfo" /> is in the <see cref="FtpFileInfoCollection" />.
		/// </summary>
		/// <param name="item">The object to locate in the <see cref="FtpFileInfoCollection" />.</param>
		/// <returns>
		///     <b>true</b> if item is found in the <see cref="FtpFileInfoCollection" />; otherwise, <b>false</b>.
		/// </returns>
		public bool Contains(FtpFileInfo item)
		{
			// Tests the list by element equality, not by name, so a different object with the same
			// Name may not be found.
			return _list.Contains(item);
		}

		/// <summary>
		///     Copies the entire <see cref="FtpFileInfoCollection" /> to a compatible one-dimensional <see cref="Array" />, starting
		///     at the specified index of the target array.
		/// </summary>
		/// <param name="array">
		///     The one-dimensional <see cref="Array" /> that is the destination of the elements copied from
		///     <see cref="FtpFileInfoCollection" />. The <see cref="Array" /> must have zero-based indexing.
		/// </param>
		/// <param name="index">The zero-based index in <i>array</i> at which copying begins.</param>
		public void CopyTo(FtpFileInfo[] array, int index)
		{
			_list.CopyTo(array, index);
		}

		/// <summary>
		///     Copies the entire <see cref="FtpFileInfoCollection" /> to a compatible one-dimensional <see cref="Array" />, starting
		///     at the specified index of the target array.
		/// </summary>
		/// <param name="array">
		///     The one-dimensional <see cref="Array" /> that is the destination of the elements copied from
		///     <see cref="FtpFileInfoCollection" />. The <see cref="Array" /> must have zero-based indexing.
		/// </param>
		/// <param name="index">The zero-based index in <i>array</i> at which copying begins.</param>
		public void CopyTo(Array array, int index)
		{
			_list.CopyTo(array, index);
		}

		/// <summary>
		///     Returns an enumerator that iterates through the <see cref="FtpFileInfoCollection" />.
		/// </summary>
		/// <returns>
		///     An <see cref="IEnumerator" /> for the entire <see cref="FtpFileInfoCollection" />.
		/// </returns>
		public IEnumerator GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		/// <summary>
		///     Returns an enumerator that iterates through a portion of the <see cref="FtpFileInfoCollection" />.
		/// </summary>
		/// <param name="index">
		///     The zero-based index in the source ArrayList at which the range begins.
		/// </param>
		/// <param name="count">
		///     The number of elements in the range.
		/// </param>
		/// <returns>
		///     An <see cref="IEnumerator" /> for the specified portion of the <see cref="FtpFileInfoCollection" />.
		/// </returns>
		public IEnumerator GetEnumerator(int index, int count)
		{
			return _list.GetEnumerator(index, count);
		}

		/// <summary>
		///     Returns an array of <see cref="FtpFileInfo" /> objects that correspond to specific conditions.
		/// </summary>
		/// <param name="searchConditions">File search conditions.</param>
		/// <returns>Array of <see cref="IFileInfo" /> objects.</returns>
		public FtpFileInfo[] Filter(SearchCondition searchConditions)
		{
			var result = new List<FtpFileInfo>();
			// A null condition matches every entry, so Filter(null) returns a copy of the whole
			// list.
			foreach (FtpFileInfo file in _list)
			{
				if (searchConditions == null || searchConditions.Matches(file))
				{
					result.Add(file);
				}
			}

			return result.ToArray();
		}

		[SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter = true)]
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
		                          System.Runtime.Serialization.StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			// Only the list is written; the deserializing constructor rebuilds the name index.
			info.AddValue("itemList", _list);
		}

		/// <summary>
		///     Gets the total size of the files in the collection.
		/// </summary>
		/// <returns>The total size of all files in the collection.</returns>
		/// <example>This sample shows how to use the <see cref="GetTotalSize" /> method.
		///     <code lang="C#">
		/// <![CDATA[
		///FtpFileInfoCollection fileCollection = ftpClient.GetFileInfos('somedir');
		///Console.Writeline("Total size of all files in somedir: '{0}'", fileCollection.GetTotalSize());
		///]]>
		/// </code>
		/// </example>
		public long GetTotalSize()
		{
			lock (_list.SyncRoot)
			{
				long totalSize = 0;

				for (var i = 0; i < _list.Count; i++)
				{
					var file = (FtpFileInfo) _list[i];
					// Directories and other non-file entries are left out of the sum; an empty
					// collection gives 0.
					if (file.IsFile)
					{
						totalSize += file.Length;
					}
				}

				return totalSize;
			}
		}

		/// <summary>
		///     Removes the first occurrence of a specific item from the current <see cref="FtpFileInfoCollection" />.
		/// </summary>
		/// <param name="item">
		///     The item to remove from the current <see cref="FtpFileInfoCollection" />.
		/// </param>
		public void Remove(FtpFileInfo item)
		{
			lock (_list.SyncRoot)
			{
				if (item == null)
				{
					throw new ArgumentNullException("item");
				}
				if (!_list.Contains(item))
				{
					throw new ArgumentException("The list does not contain the item.");
				}

				// The name is dropped from the index after the list removal, so both containers
				// lose the entry together.
				_list.Remove(item);
				_fileIndex.Remove(item.Name);
			}
		}

		/// <summary>
		///     Removes the <see cref="FtpFileInfo" /> at the specified index from the current <see cref="FtpFileInfoCollection" />.
		/// </summary>
		/// <param name="index">
		///     Index of the item to remove from the current <see cref="FtpFileInfoCollection" />.
		/// </param>
		public void Remove(int index)
		{
			lock (_list.SyncRoot)
			{
				if (index < 0 || index >= _list.Count)
				{
					throw new ArgumentOutOfRangeException("index", index,
					                                      "Argument is out of range of valid values.");
				}

				// Remove(FtpFileInfo) takes the same lock again; Monitor locks are reentrant, so
				// this does not deadlock.
				Remove((FtpFileInfo) _list[index]);
			}
		}

		/// <summary>
		///     Removes specified file from the current <see cref="FtpFileInfoCollection" />.
		/// </summary>
		/// <param name="name">Name of the file to remove from the current <see cref="FtpFileInfoCollection" />.</param>
		public void Remove(string name)
		{
			lock (_list.SyncRoot)
			{
				if (name == null)
				{
					throw new ArgumentNullException("name");
				}

				// Hashtable returns null for a missing key rather than throwing, so a null result
				// means the name is absent.
				var file = (FtpFileInfo) _fileIndex[name];

				if (file == null)
				{
					throw new ArgumentException(string.Format("The list does not contain file '{0}'.", name));
				}

				_list.Remove(file);
				_fileIndex.Remove(name);
			}
		}

		/// <summary>
		///     Removes the first occurrence of a specific item from the current <see cref="FtpFileInfoCollection" />.
		/// </summary>
		/// <param name="item">
		///     The item to remove from the current <see cref="FtpFileInfoCollection" />.
		/// </param>
		bool ICollection<FtpFileInfo>.Remove(FtpFileInfo item)
		{
			lock (_list.SyncRoot)
			{
				// The ICollection contract asks for false rather than an exception when the item
				// is null or absent.
				if (item == null || !_list.Contains(item))
				{
					return false;
				}

				_list.Remove(item);
				_fileIndex.Remove(item.Name);
				return true;
			}
		}

		IEnumerator<FtpFileInfo> IEnumerable<FtpFileInfo>.GetEnumerator()
		{
			// Adapts the non-generic list enumerator so that foreach over ICollection<FtpFileInfo>
			// yields typed entries.
			return GetEnumerator().ToGeneric<FtpFileInfo>();
		}

		/// <summary>
		///     Sorts the elements in the entire <see cref="FtpFileInfoCollection" />.
		/// </summary>
		public void Sort()
		{
			lock (_list.SyncRoot)
			{
				// The shared comparer is created lazily and without a lock; two threads may each
				// create one, which is harmless because it has no state.
				if (s_defaultComparer == null)
				{
					s_defaultComparer = new FileNameComparer();
				}
				_list.Sort(s_defaultComparer);
			}
		}

		/// <summary>
		///     Sorts the elements in the entire <see cref="FtpFileInfoCollection" />
		///     using the specified <see cref="IComparer" />.
		/// </summary>
		/// <param name="comparer">
		///     The implementation of <see cref="IComparer" /> to use when comparing elements,
		///     or <b>null</b> to use the default <see cref="FileNameComparer" />.
		/// </param>
		public void Sort(IComparer comparer)
		{
			// A null comparer falls back to ordering by name, the same as Sort().
			if (comparer == null)
			{
				if (s_defaultComparer == null)
				{
					s_defaultComparer = new FileNameComparer();
				}
				comparer = s_defaultComparer;
			}

			lock (_list.SyncRoot)
			{
				_list.Sort(comparer);
			}
		}

		/// <summary>
		///     Sorts the elements in the entire <see cref="FtpFileInfoCollection" />
		///     using the specified <see cref="IComparer" />.
		/// </summary>
		/// <param name="index">
		///     The zero-based starting index of the range to sort.
		/// </param>
		/// <param name="count">
		///     The length of the range to sort.
		/// </param>
		/// <param name="comparer">
		///     The implementation of <see cref="IComparer" /> to use when comparing elements,
		///     or <b>null</b> to use the default <see cref="FileNameComparer" />.
		/// </param>
		public void Sort(int index, int count, IComparer comparer)
		{
			if (comparer == null)
			{
				if (s_defaultComparer == null)
				{
					s_defaultComparer = new FileNameComparer();
				}
				comparer = s_defaultComparer;
			}
			lock (_list.SyncRoot)
			{
				// The range must lie inside the list, otherwise ArrayList.Sort throws.
				_list.Sort(index, count, comparer);
			}
		}

		#endregion

		#region Properties

		/// <summary>
		///     Gets the number of <see cref="FtpFileInfo" /> objects actually contained in the
		///     <see cref="FtpFileInfoCollection" />.
		/// </summary>
		public int Count
		{
			get { return _list.Count; }
		}

		/// <summary>
		///     Gets the file at the specified index in the <see cref="FtpFileInfoCollection" />.
		/// </summary>
		public FtpFileInfo this[int i]
		{
			get { return ((FtpFileInfo) _list[i]); }
		}

		/// <summary>
		///     Gets the file with the specified name in the <see cref="FtpFileInfoCollection" />.
		/// </summary>
		public FtpFileInfo this[string name]
		{
			// Returns null for an unknown name instead of throwing.
			get { return ((FtpFileInfo) _fileIndex[name]); }
		}

		/// <summary>
		///     Returns false. <see cref="FtpFileInfoCollection" /> is a read/write collection.
		/// </summary>
		bool ICollection<FtpFileInfo>.IsReadOnly
		{
			get { return false; }
		}

		int IFileInfoCollection.UnfilteredCount
		{
			get { return _unfilteredCount; }
		}

		/// <summary>
		///     Returns false. The access to an <see cref="FtpFileInfoCollection" /> is not synchronized.
		/// </summary>
		bool ICollection.IsSynchronized
		{
			// Reports false even though some methods lock on SyncRoot; callers that enumerate or
			// index must take the lock themselves.
			get { return false; }
		}

		/// <summary>
		///     Gets an object that can be used to synchronize access to the <see cref="FtpFileInfoCollection" />.
		/// </summary>
		public virtual object SyncRoot
		{
			get { return _list.SyncRoot; }
		}

		#endregion

		/// <summary>
		///     Implements the <see cref="System.Collections.IComparer" /> to
		///     order files by name.
		/// </summary>
		private class FileNameComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				// Uses a culture-sensitive, case-sensitive comparison of names; every element must
				// be an FtpFileInfo or the cast throws.
				return String.Compare(((FtpFileInfo) x).Name, ((FtpFileInfo) y).Name);
			}
		}
	}
}
