/*
 * An object serializes through a single serializer call, and a factory delegate creates instances.
 */
namespace Lib.Core.Data
{
	public delegate ISerializable CreateSerializableInstance();

	public interface ISerializable
	{
		void Serialize(ISerializer serializer);
	}
}
