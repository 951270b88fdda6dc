internal class DeviceIdentity
{
	public string ParentDevNode;

	public readonly DeviceIdentity.DeviceNames Names;

	public readonly InputSettings Settings;

	public string DevNode;

	public string SysName;

	public string Driver;

	public string DevPath;

	public string DeviceKey;

	public string SysPath;

	public string Description;

	public bool IsInitialized;

	public bool IsVirtual;

	public string BusType;

	public string BluetoothAddress;

	public string Version;

	public int VendorId;

	public int ProductId;

	public string Manufacturer;

	public string Product;

	public string Serial;

	public Rewired.PidVid HardwareIds;

	public System.Guid DeviceGuid;

	public DeviceIdentity()
	{
		this.Names = new DeviceIdentity.DeviceNames();
		this.Settings = new InputSettings();
	}

	public void InitializeIds()
	{
		// PidVid takes the product code first and the vendor code second. Casting to ushort keeps
		// only the low 16 bits, so an int outside 0..65535 wraps.
		this.HardwareIds = new Rewired.PidVid((ushort)this.ProductId, (ushort)this.VendorId);
		// The GUID is a SHA-1 hash of DeviceKey, so the same key always yields the same GUID; set
		// DeviceKey before calling.
		this.DeviceGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(this.DeviceKey);
	}

	/// <summary>
	/// Two records match only if vendor, product, product string, virtual flag and key are all
	/// equal; names, manufacturer and address are ignored. String fields compare by value, and two
	/// nulls count as equal.
	/// </summary>
	public bool IsSameDevice(DeviceIdentity other)
	{
		if (other == null)
		{
			return false;
		}
		if (this.VendorId != other.VendorId)
		{
			return false;
		}
		if (this.ProductId != other.ProductId)
		{
			return false;
		}
		if (this.Product != other.Product)
		{
			return false;
		}
		if (this.IsVirtual != other.IsVirtual)
		{
			return false;
		}
		if (this.DeviceKey != other.DeviceKey)
		{
			return false;
		}
		return true;
	}

	public class DeviceNames
	{
		public string Rel;

		public string Snd;

		public string Sw;

		public string Led;

		public string Msc;

		public string Abs;

		public string Ev;

		public string Ff;

		public string Key;

		public DeviceNames()
		{
		}
	}
}
