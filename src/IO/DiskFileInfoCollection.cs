using System;
using System.Collections;
using System.Collections.Generic;

namespace Quatezo.IO
{
	/// <summary>
	/// A listing of the local disk.
	/// </summary>
	internal sealed class DiskFileInfoCollection : IFileInfoCollection
	{
		private readonly List<IFileInfo> _items = new List<IFileInfo>();
		/// <summary>
		/// Entries before the search filter: 10 listed with 3 matching gives Count 3 and
		/// UnfilteredCount 10.
		/// </summary>
		private readonly int _unfilteredCount;

		public DiskFileInfoCollection(IEnumerable<IFileInfo> items, int unfilteredCount)
		{
			_items.AddRange(items);
			_unfilteredCount = unfilteredCount;
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public int UnfilteredCount
		{
			get { return _unfilteredCount; }
		}

		public object SyncRoot
		{
			get { return ((ICollection)_items).SyncRoot; }
		}

		public bool IsSynchronized
		{
			// Access is not synchronized; lock SyncRoot to share the collection across threads.
			get { return false; }
		}

		public void CopyTo(Array array, int index)
		{
			((ICollection)_items).CopyTo(array, index);
		}

		public IEnumerator GetEnumerator()
		{
			return _items.GetEnumerator();
		}
	}
}
