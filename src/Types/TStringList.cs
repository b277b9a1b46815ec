/*
 * Wraps CollectionBase as a string list with a typed indexer and Add.
 */
using System.Collections;

namespace Types
{
	//-- Список строк.
	public class TStringList : CollectionBase
	{
		public string this[int index_]
		{
			get{return (string)List[index_];}
		}

		public int Add(string value_)
		{
			return List.Add(value_);
		}
	}
}
