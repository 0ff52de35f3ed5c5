namespace KKMLib.Models
{
    /// <summary>
    /// One product line of a blank.
    /// </summary>
    public class ProductInfo
    {
        /// <summary>Product name.</summary>
        public string Name { get; set; }
        /// <summary>Price of one unit.</summary>
        public decimal Price { get; set; }
        /// <summary>Quantity.</summary>
        public decimal Count { get; set; }
    }
}
