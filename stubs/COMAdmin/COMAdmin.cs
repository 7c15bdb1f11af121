// Stand-in for the COM+ admin catalog's type library (COMAdmin): the enums and interfaces that
// RegComPlus uses, with COM+'s numbers.
namespace COMAdmin
{
    public enum COMAdminTransactionOptions
    {
        COMAdminTransactionNone = 1
    }

    public enum COMAdminSynchronizationOptions
    {
        COMAdminSynchronizationNone = 1
    }

    public enum COMAdminActivationOptions
    {
        COMAdminActivationLibrary = 0,
        COMAdminActivationServer = 1
    }

    public enum COMAdminAccessChecksLevelOptions
    {
        COMAdminAccessChecksApplicationLevel = 0
    }

    /// <summary>
    /// Declares only three of the catalog's methods, while the COM+ interface has many more, such
    /// as InstallApplication.
    /// </summary>
    public interface ICOMAdminCatalog
    {
        object GetCollection(string CollectionName);
        void InstallComponent(string ApplicationName, string DllFile, string TypeLibrary, string ProxyStub);
        void ShutdownApplication(string ApplicationName);
    }

    public interface ICatalogCollection
    {
        int Count { get; }
        object this[int Index] { get; }
        object Add();
        void Remove(int Index);
        void Populate();
        void SaveChanges();
        object GetCollection(string CollectionName, object ObjectKey);
    }

    public interface ICatalogObject
    {
        object Name { get; }
        object Key { get; }
        object get_Value(string PropertyName);
        void set_Value(string PropertyName, object Value);
    }
}
