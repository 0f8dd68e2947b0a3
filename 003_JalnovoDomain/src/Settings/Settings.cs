using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Settings;

public enum PrintMode { OneButton, SendAndBill }
/// <summary>
/// Ordered by lifecycle from None through Expired.
/// </summary>
public enum LicenceStatus { None, Trial, Active, ExpiresSoon, Grace, Expired }
