/*
 * Hashes a string to an int from its characters alone, even and odd positions in two running
 * hashes, stopping at a null character.
 */
namespace FarLands;

public static class StableHash
{
  public static int Of(string s)
  {
    int hash1 = 5381, hash2 = 5381;
    for (int i = 0; i < s.Length && s[i] != 0; i += 2) {
      hash1 = ((hash1 << 5) + hash1) ^ s[i];
      if (i == s.Length - 1 || s[i + 1] == 0) break;
      hash2 = ((hash2 << 5) + hash2) ^ s[i + 1];
    }
    return hash1 + (hash2 * 1566083941);
  }
}
