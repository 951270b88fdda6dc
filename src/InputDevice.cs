/// <summary>
/// What the host calls on any device that the monitor lists.
/// </summary>
internal interface InputDevice : System.IDisposable {

    string Name { get; }

    string ManufacturerName { get; }

    string ProductName { get; }

    int VendorId { get; }

    int ProductId { get; }

    System.Guid InstanceGuid { get; }

    bool IsVirtual { get; }
}
