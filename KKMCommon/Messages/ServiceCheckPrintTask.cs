namespace KKMCommon.Messages
{
    /// <summary>
    /// Write-off of products, printed as a service check.
    /// </summary>
    public class ServiceCheckPrintTask
    {
        /// <summary>Written-off products.</summary>
        public ServiceCheckProduct[] Products { get; set; } = new ServiceCheckProduct[0];
        /// <summary>Time of the write-off.</summary>
        public string Time { get; set; }
        /// <summary>Order code.</summary>
        public string OrderCode { get; set; }
        /// <summary>Table, when there is one.</summary>
        public string Table { get; set; }
        /// <summary>User who wrote the products off.</summary>
        public string User { get; set; }
    }

    /// <summary>
    /// A product of a service check.
    /// </summary>
    public class ServiceCheckProduct
    {
        /// <summary>Product name.</summary>
        public string Name { get; set; }
        /// <summary>Quantity.</summary>
        public decimal Count { get; set; }
    }
}
