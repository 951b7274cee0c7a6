/*
 * Immutable pair of an address string and availability flag, set only here.
 */
namespace Camera.UI.ViewModel
{
    public sealed class IpAddressItem
    {
        public IpAddressItem(string address, bool isAvailable)
        {
            // Stored unchecked, so a null or malformed address is kept as given.
            Address = address;
            IsAvailable = isAvailable;
        }

        public string Address { get; }

        public bool IsAvailable { get; }
    }
}
