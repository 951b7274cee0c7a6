namespace Camera.Common
{
	public class PublicKeysHolder
	{
		/// <summary>
		/// By default the supplier key is allowed for all three usage kinds.
		/// </summary>
		public PublicKeysHolder(byte[] supplierPublicKey, string servicePublicKey, SupplierKeyAllowedUsage allowedUsage = SupplierKeyAllowedUsage.Trial | SupplierKeyAllowedUsage.Commercial | SupplierKeyAllowedUsage.Subscription)
		{
			this.SupplierPublicKey = supplierPublicKey;
			this.ServicePublicKey = servicePublicKey;
			this.AllowedUsage = allowedUsage;
		}

		/// <summary>
		/// RAW key bytes of the supplier (not SSH format!).
		/// </summary>
		public byte[] SupplierPublicKey { get; }
		/// <summary>
		/// SSH key format of the service (NOT raw bytes!).
		/// </summary>
		public string ServicePublicKey { get; }
		public SupplierKeyAllowedUsage AllowedUsage { get; }
	}
}
