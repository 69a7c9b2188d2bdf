/*
 * Reads all data, or the data for one key.
 */
namespace SOLBETEC.Service.Repositories.Interfaces
{
    internal interface IKeyedDataRepository<in TKey, out TResult>
    {
        TResult GetData();

        TResult GetData(TKey key);
    }
}
