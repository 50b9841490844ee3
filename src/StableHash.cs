/*
 * Hashes a string with two interleaved multiply-and-xor values, one over the even characters and
 * one over the odd ones. It stops at the first NUL and folds both values into one integer.
 */
namespace FarLands
{
	/// <summary>
	/// A string hash whose value is the same on every machine and in every run. <c>String.GetHashCode</c>
	/// is seeded per process on .NET by default, so it cannot be written anywhere or used to pick the same
	/// shader twice.
	/// </summary>
	public static class StableHash
	{
		public static int Of(string s)
		{
			int hash1 = 5381, hash2 = hash1;
			for (int i = 0; i < s.Length && s[i] != 0; i += 2)
			{
				hash1 = ((hash1 << 5) + hash1) ^ s[i];
				if (i == s.Length - 1 || s[i + 1] == 0) break;
				hash2 = ((hash2 << 5) + hash2) ^ s[i + 1];
			}
			return hash1 + (hash2 * 1566083941);
		}
	}
}
