namespace ZenteVex.GenericCache
{
	/// <summary>
	/// Names one entry of a generic cache; keys with the same text are equal.
	/// </summary>
	internal class GenericCacheKey
	{
		private string key;

		public GenericCacheKey(string theKey)
		{
			key = theKey;
		}

		public override bool Equals(object theOther)
		{
			GenericCacheKey other = theOther as GenericCacheKey;
			return other != null && other.key == key;
		}

		public override int GetHashCode()
		{
			return key == null ? 0 : key.GetHashCode();
		}

		public override string ToString()
		{
			return key;
		}
	}
}
