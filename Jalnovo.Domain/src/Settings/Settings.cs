/*
 * Settings enum choosing between the OneButton and SendAndBill print modes.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Settings;

public enum PrintMode { OneButton, SendAndBill }
