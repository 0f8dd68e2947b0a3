/*
 * Runs the people steps of setup: creating or updating the owner account, and creating staff with
 * generated first PINs plus a printable PDF slip sheet. Admin and Staff both gather every field
 * error into one dictionary and throw a single FieldErrorsException before anything is written.
 * Staff validates the list, passes it to Create, which saves each person and returns their plain
 * PINs, and then hands those to PinSheet.Build. Admin marks the "admin" setup step done only after
 * its save.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Application.Staff;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Setup;
using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Application.Setup;

/// <summary>People and the printable sheet with their first PINs.</summary>
public sealed class SetupPeople(IJalnovoDb db, SetupFlow flow, StaffAccess staff, PinRules pins,
    IPinHasher hasher, IAuditLog audit)
{
    /// <summary>
    /// Role keys a staff row may use; they are matched lower-cased against Role.SystemKey, so
    /// "Waiter" is accepted.
    /// </summary>
    private static readonly string[] StaffRoles = ["waiter", "cashier", "supervisor"];

    public async Task<SessionUser> Admin(SetupAdminRequest r, CancellationToken ct)
    {
        var adminRole = await db.Roles.FirstAsync(x => x.SystemKey == "admin", ct);
        // The first admin that has a user name, by Id, so re-running this step updates that same
        // account rather than adding a second owner.
        var existing = await FirstAdmin(adminRole.Id, ct);

        var errors = new Dictionary<string, string>();
        var name = "";
        try { name = await staff.ValidName(r.FullName, existing?.Id, ct); }
        catch (DomainException e) { errors["fullName"] = e.Message; }

        // The user name is trimmed and lower-cased before checks, so " Ana.B " is stored as
        // "ana.b"; "ab" fails the 3-character minimum.
        var userName = (r.UserName ?? "").Trim().ToLowerInvariant();
        if (userName.Length is < 3 or > 40 || !userName.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
            errors["userName"] = "Use 3 to 40 letters, digits, dots, dashes or underscores.";
        else if (await db.Users.AnyAsync(u => u.UserName == userName && u.Id != (existing == null ? Guid.Empty : existing.Id), ct))
            errors["userName"] = "That name is taken.";

        if ((r.Password ?? "").Length < StaffAccess.MinPasswordLength)
            errors["password"] = $"At least {StaffAccess.MinPasswordLength} characters.";

        // Exactly four ASCII digits; "12a4" or "12345" fail. The repeat is compared only once the
        // format is right, and pins.Check runs only when both entries agree.
        if (!System.Text.RegularExpressions.Regex.IsMatch(r.Pin ?? "", "^[0-9]{4}$"))
            errors["pin"] = "Enter 4 digits.";
        else if (r.Pin != r.PinAgain)
            errors["pinAgain"] = "The two PINs are different.";
        else
        {
            try { await pins.Check(r.Pin!, existing?.Id, ct); }
            catch (DomainException e) { errors["pin"] = e.Message; }
        }
        // Every field is checked before this throw, so the form can show all problems at once and
        // nothing is saved on error.
        if (errors.Count > 0) throw new Common.FieldErrorsException(errors, "Some values need fixing.");

        var user = existing ?? new User { RoleId = adminRole.Id };
        user.Name = name;
        user.NormalizedName = User.Normalize(name);
        user.UserName = userName;
        user.PasswordHash = hasher.Hash(r.Password!);
        pins.Apply(user, r.Pin!);
        // The owner typed this PIN, so no change is forced, unlike Create, which sets
        // MustChangePin for generated PINs.
        user.MustChangePin = false;
        user.Active = true;
        if (existing is null) db.Users.Add(user);

        // The audit action depends on whether the account was new; it is written before the save,
        // which commits both together.
        audit.Write(new AuditRecord(existing is null ? "staff.created" : "staff.updated", "User",
            user.Id.ToString(), null, StaffAccess.AuditView(user, adminRole.Name), Actor: "setup"));
        await db.SaveChangesAsync(ct);
        await flow.Mark("admin", SetupStepStatus.Done, $"Owner: {name} ({userName})", ct);
        return new SessionUser(user.Id, user.Name, adminRole.Id, adminRole.Name, null, "");
    }

    /// <summary>The printable sheet with each person's first PIN, returned as a PDF for the browser to print.</summary>
    public async Task<SetupStaffResult> Staff(SetupStaffRequest r, CancellationToken ct)
    {
        var roles = await db.Roles.Where(x => x.SystemKey != null).ToDictionaryAsync(x => x.SystemKey!, ct);
        var errors = new Dictionary<string, string>();
        var people = r.People ?? [];

        // Duplicates are found on the trimmed name, ignoring case, so "Ana" then " ana" flags the
        // second row. A ValidName error on the same row replaces this message.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < people.Count; i++)
        {
            if (!seen.Add((people[i].Name ?? "").Trim()))
                errors[$"people.{i}.name"] = "This name is in the list twice.";
            try { await staff.ValidName(people[i].Name, null, ct); }
            catch (DomainException e) { errors[$"people.{i}.name"] = e.Message; }

            if (!StaffRoles.Contains((people[i].Role ?? "").ToLowerInvariant()))
                errors[$"people.{i}.role"] = "Choose Waiter, Cashier or Supervisor.";
        }
        if (errors.Count > 0) throw new Common.FieldErrorsException(errors, "Some values need fixing.");

        // Safe to dereference Name and Role here because the validation above threw if any row
        // lacked a valid role or name.
        var toBuild = people.Select(p =>
            (name: p.Name.Trim(), role: roles[p.Role.ToLowerInvariant()], externalRef: (string?)null)).ToList();

        var created = await Create(toBuild, ct);
        var business = await Settings.SettingsRegistry.Load(db, ct);
        // The PDF bytes are Base64-encoded so they travel inside the result next to the created
        // people.
        return new SetupStaffResult(created, Convert.ToBase64String(PinSheet.Build(business.String("business.name"), created)));
    }


    /// <summary>Creates people with a first, printed PIN.</summary>
    public async Task<List<NewStaffPin>> Create(IReadOnlyList<(string name, Role role, string? externalRef)> people, CancellationToken ct)
    {
        var created = new List<NewStaffPin>();
        foreach (var (name, role, externalRef) in people)
        {
            // A fresh PIN per person; each user is saved before the next PIN is generated.
            var pin = await pins.Generate(null, ct);
            var user = new User
            {
                Name = name, NormalizedName = User.Normalize(name), RoleId = role.Id,
                MustChangePin = true, ExternalRef = externalRef
            };
            pins.Apply(user, pin);
            db.Users.Add(user);
            audit.Write(new AuditRecord("staff.created", "User", user.Id.ToString(),
                null, StaffAccess.AuditView(user, role.Name), Actor: "setup"));
            await db.SaveChangesAsync(ct);
            // The returned PIN is the plain value, which is what goes onto the printed sheet.
            created.Add(new NewStaffPin(user.Id, name, role.Name, pin));
        }
        return created;
    }

    private Task<User?> FirstAdmin(Guid adminRole, CancellationToken ct) =>
        db.Users.Where(u => u.RoleId == adminRole && u.UserName != null).OrderBy(u => u.Id).FirstOrDefaultAsync(ct);
}

/// <summary>
/// The setup assistant's printable sheet of first PINs.
/// </summary>
public static class PinSheet
{
    public static byte[] Build(string business, IReadOnlyList<NewStaffPin> people)
    {
        var d = new Printing.SimplePdf(false);
        var right = d.PaperWidth - 50f;
        float y = 50;
        d.Text(50, y, business + " · first PINs", 14, true);
        d.Text(50, y + 18, "Cut along the lines and give each person their own slip.", 9);
        y += 40;
        foreach (var p in people)
        {
            // A slip needs 120 units plus a 40-unit bottom margin; if PaperHeight were 842, a slip
            // starting at y=690 would need 810 > 802 and moves to a new page at y=40.
            if (y + 120 > d.PaperHeight - 40) { d.NewPage(); y = 40; }
            // Dashed cut line: 5-unit dashes every 10 units from x=50, with the last dash clipped
            // at the right margin.
            for (float x = 50; x < right; x += 10) d.Line(x, y, Math.Min(x + 5, right), y, 0.5f);
            d.Text(50, y + 28, p.Name, 16, true);
            d.Text(50, y + 46, p.Role, 11);
            d.Text(50, y + 80, "PIN", 11);
            d.Text(90, y + 82, p.Pin, 26, true);
            d.Text(50, y + 104, "Change this PIN at first login.", 10);
            y += 120;
        }
        // A final cut line under the last slip, so every slip has a line above and below.
        for (float x = 50; x < right; x += 10) d.Line(x, y, Math.Min(x + 5, right), y, 0.5f);
        return d.Build();
    }
}
