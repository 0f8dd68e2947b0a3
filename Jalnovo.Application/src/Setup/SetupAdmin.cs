namespace Jalnovo.Application.Setup;

/// <summary>The details of the till's first manager account.</summary>
public sealed record SetupAdminRequest(string FullName, string UserName, string Password, string Pin, string PinAgain);

/// <summary>One person for the Staff step - name, and the work they do.</summary>
public sealed record StaffToAdd(string Name, string Role);

/// <summary>
/// The people to add in the Staff step, one entry for each person.
/// </summary>
public sealed record SetupStaffRequest(IReadOnlyList<StaffToAdd> People);

/// <summary>One new staff code.</summary>
public sealed record NewStaffPin(Guid Id, string Name, string Role, string Pin);

/// <summary>
/// Each new person's code, with the PinSheetPdf that lists them.
/// </summary>
public sealed record SetupStaffResult(IReadOnlyList<NewStaffPin> People, string PinSheetPdf);
