internal class DeviceIdentity
{
	public string DisplayName;

	public readonly DeviceIdentity.DeviceNames Names;

	public readonly InputSettings Settings;

	public string ProductName;

	public string KeySuffix;

	public string Manufacturer;

	public string ModelName;

	public string DeviceKey;

	public string Category;

	public string Description;

	public bool IsHidden;

	public bool IsVirtual;

	public string Tag;

	public string Path;

	public string Notes;

	public int VendorId;

	public int ProductId;

	public string Serial;

	public string Revision;

	public string Location;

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
	/// Two records match only if vendor, product, revision, virtual flag and key are all equal;
	/// names, serial and path are ignored. String fields compare by value, and two nulls count as
	/// equal.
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
		if (this.Revision != other.Revision)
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
