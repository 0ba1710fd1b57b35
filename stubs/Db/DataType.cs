// Stand-in for the Cyvatra Db abstractions, which no registry serves: the data type interfaces
// that the Mongo models implement.
namespace Cyvatra.Libraries.CSharp.Abstractions.Db;

public interface IDataType
{
}

public interface IDataType<TKey> : IDataType
{
}
