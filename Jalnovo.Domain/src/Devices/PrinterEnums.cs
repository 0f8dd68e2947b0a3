/*
 * Printer connection kinds and status values; Unknown is the zero default.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Devices;

public enum PrinterConnection { Network9100, WindowsShare, ViaTerminal, File }
public enum PrinterStatus { Unknown, Online, Error }
