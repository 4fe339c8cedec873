using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Identity.ValueObjects;
using Alnerio.Domain.Common.SharedKernel;

namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// User entity. A user is global (platform DB); the tenant they act within is determined by
/// login (which tenant database they authenticate against), not stored on the user itself
/// (Architecture.md §4.3).
/// </summary>
public class User : AggregateRoot
{
    public string Username { get; private set; } = string.Empty;
    public Email? Email { get; private set; }
    public PhoneNumber? PhoneNumber { get; private set; }
    public string PasswordHash { get; private set; } = string.Empty;
    public string FullName { get; private set; } = string.Empty;
    public Guid RoleId { get; private set; }

    // Profile
    public Money? TotalSalary { get; private set; }
    public int? WorkingHours { get; private set; }
    public DateTime? Birthdate { get; private set; }

    // Lockout tracking
    public int FailedLoginAttempts { get; private set; }
    public DateTime? LockoutUntil { get; private set; }
    public DateTime? PasswordChangedAt { get; private set; }
    public DateTime? PasswordExpiresAt { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>
    /// The startup screen this profile opens on. A key into the client's route table, never a
    /// route: routes are the desktop's and would rot into the platform database.
    /// </summary>
    /// <remarks>Stored rather than session-local because an employee does not choose the
    /// screen they arrive at — the setting is for managers. A client that does not recognise
    /// the key falls back to its default, so the value is advisory and forward-compatible.</remarks>
    public string? StartupScreen { get; private set; }

    // IAuditable
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string? ModifiedBy { get; set; }

    private User() { } // EF Core / JSON serializer

    public static User Create(
        string username,
        Email? email,
        PhoneNumber? phoneNumber,
        string passwordHash,
        string fullName,
        Guid roleId,
        Guid? id = null)
    {
        // Spaces are checked before trimming, so surrounding spaces are rejected too, not trimmed
        // away.
        if (string.IsNullOrWhiteSpace(username) || username.Contains(' '))
            throw new DomainException("USER_USERNAME_INVALID", "Username cannot be empty or contain spaces.");

        if (string.IsNullOrWhiteSpace(passwordHash))
            throw new DomainException("USER_PASSWORD_HASH_EMPTY", "Password hash cannot be empty.");

        if (string.IsNullOrWhiteSpace(fullName))
            throw new DomainException("USER_FULLNAME_EMPTY", "Full name is required.");

        if (roleId == Guid.Empty)
            throw new DomainException("USER_ROLE_EMPTY", "Role ID is required.");

        return new User
        {
            Id = id ?? Guid.NewGuid(),
            Username = username.Trim().ToLowerInvariant(),
            Email = email,
            PhoneNumber = phoneNumber,
            PasswordHash = passwordHash,
            FullName = fullName.Trim(),
            RoleId = roleId,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(
        Email? email,
        PhoneNumber? phoneNumber,
        string fullName,
        Guid roleId,
        Money? totalSalary,
        int? workingHours,
        DateTime? birthdate)
    {
        // A blank full name keeps the existing one rather than clearing it, while the other fields
        // are overwritten, including with null. RoleId is not checked against Guid.Empty here as
        // it is in Create.
        if (!string.IsNullOrWhiteSpace(fullName))
            FullName = fullName.Trim();

        Email = email;
        PhoneNumber = phoneNumber;
        RoleId = roleId;
        TotalSalary = totalSalary;
        WorkingHours = workingHours;
        Birthdate = birthdate;
    }

    public void UpdateProfile(string? fullName, Email? email, PhoneNumber? phoneNumber)
    {
        if (!string.IsNullOrWhiteSpace(fullName)) FullName = fullName.Trim();
        Email = email;
        PhoneNumber = phoneNumber;
    }

    /// <summary>
    /// Sets the screen this profile opens on, or clears it when the key is blank.
    /// </summary>
    public void SetStartupScreen(string? key)
    {
        // Stored as given with no check against StartupScreen.All; callers that need validation
        // use StartupScreen.IsAuthorized first.
        StartupScreen = string.IsNullOrWhiteSpace(key) ? null : key;
    }

    public void ClearLockout()
    {
        FailedLoginAttempts = 0;
        LockoutUntil = null;
    }

    /// <summary>
    /// Each failure increments the count and re-arms the lockout once the count reaches
    /// maxAttempts, so every further failure extends LockoutUntil. The counter is not reset here.
    /// </summary>
    public void RegisterFailedLogin(int maxAttempts, TimeSpan lockoutDuration)
    {
        FailedLoginAttempts++;

        if (FailedLoginAttempts >= maxAttempts)
            LockoutUntil = DateTime.UtcNow.Add(lockoutDuration);
    }

    public void ResetLockout()
    {
        FailedLoginAttempts = 0;
        LockoutUntil = null;
    }

    public void ChangePassword(string newHash, TimeSpan? passwordExpiration = null)
    {
        if (string.IsNullOrWhiteSpace(newHash))
            throw new DomainException("USER_PASSWORD_HASH_EMPTY", "Password hash cannot be empty.");

        PasswordHash = newHash;
        PasswordChangedAt = DateTime.UtcNow;
        // Without an expiration the password never expires, and RequiresPasswordChange then always
        // returns false.
        PasswordExpiresAt = passwordExpiration.HasValue
            ? DateTime.UtcNow.Add(passwordExpiration.Value)
            : null;
    }

    /// <summary>
    /// passwordExpiration is not used; the stored PasswordExpiresAt decides. E.g. expiry on day 90
    /// with a 7-day window starts returning true on day 83.
    /// </summary>
    public bool RequiresPasswordChange(TimeSpan passwordExpiration, TimeSpan warningWindow)
    {
        if (PasswordExpiresAt is null)
            return false;

        var warnAt = PasswordExpiresAt.Value - warningWindow;
        return DateTime.UtcNow >= warnAt;
    }

    public void Deactivate()
    {
        IsActive = false;
    }

    public void Activate()
    {
        IsActive = true;
    }

    public void AuthenticatedMarkModified()
    {
        ModifiedAt = DateTime.UtcNow;
    }
}
