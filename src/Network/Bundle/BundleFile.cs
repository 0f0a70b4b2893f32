/*
 * Describes one bundle file by relative path, hash and size, with value equality over all three
 * fields, so a local entry and a remote entry compare equal only when nothing differs.
 */
namespace LauncherLoaderWinForms.Network.Bundle
{
	public class BundleFile
	{
		public string Path { get; }
		public string Hash { get; }
		public long Size { get; }

		public BundleFile(string path, string hash, long size)
		{
			Path = path;
			Hash = hash;
			Size = size;
		}

		private bool Equals(BundleFile other)
		{
			return Path == other.Path
				&& Hash == other.Hash
				&& Size == other.Size;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((BundleFile) obj);
		}

		public override int GetHashCode()
		{
			// Multiplying by 397 before each xor mixes the fields, so equal values in different
			// fields do not cancel out.
			return (Path.GetHashCode() * 397 ^ Hash.GetHashCode()) * 397 ^ Size.GetHashCode();
		}
	}
}
