/*
 * Wraps CollectionBase as a byte list: the indexer unboxes the stored values and GetRange copies
 * all of them into one byte array.
 */
using System.Collections;

namespace Types
{
	//-- Список байтов.
	public class TByteList : CollectionBase
	{
		public byte this[int index_]
		{
			get{return (byte)List[index_];}
		}

		public int Add(byte value_)
		{
			return List.Add(value_);
		}

		public void AddRange(TByteList list_)
		{
			InnerList.AddRange(list_);
		}

		//-- Все байты списка одним массивом.
		public byte[] GetRange()
		{
			return (byte[])InnerList.ToArray(typeof(byte));
		}
	}
}
