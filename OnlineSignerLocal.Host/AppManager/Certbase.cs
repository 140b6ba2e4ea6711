namespace AppManager
{
    /// <summary>
    /// A certificate the program needs in a store (a root or intermediate CA): a name for the log,
    /// the certificate file (relative to the program folder), the store name and its location.
    /// </summary>
    public class Certbase
    {
        public string Name { get; }
        public string FilePath { get; }
        public string StoreName { get; }
        public string StoreLocation { get; }

        public Certbase(string name, string filePath, string storeName, string storeLocation)
        {
            Name = name;
            FilePath = filePath;
            StoreName = storeName;
            StoreLocation = storeLocation;
        }
    }
}
