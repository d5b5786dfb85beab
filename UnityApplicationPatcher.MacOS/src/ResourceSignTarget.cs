/*
 * Holds a path with SHA-1 and SHA-256 hashes; path and SHA-256 go to the base class.
 */
namespace UnityApplicationPatcher.MacOS
{
	internal class ResourceSignTarget : FileSignTarget
	{
		public readonly byte[] SHA1Hash;

		public ResourceSignTarget(string path, byte[] sha1Hash, byte[] sha256Hash) : base(path, sha256Hash)
		{
			this.SHA1Hash = sha1Hash;
		}
	}
}
