/*
 * Holds a tenant's named print layout: its type, its text content and paper width, and its default
 * and active flags. Create makes an active template stamped in UTC, and UpdateContent replaces the
 * name, content and width and records ModifiedAt.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Printing.Entities;

public class PrintTemplate : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }

    public string Name { get; private set; } = string.Empty;
    public string TemplateType { get; private set; } = string.Empty; // receipt, kitchen, label, meal-status
    public string Content { get; private set; } = string.Empty; // Plain text with {{placeholders}}
    public int PaperWidth { get; private set; } = 80;
    public bool IsDefault { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }

    private PrintTemplate() { }
    private PrintTemplate(Guid id) : base(id) { }

    public static PrintTemplate Create(Guid tenantId, string name, string templateType,
        string content, int paperWidth, bool isDefault = false, Guid? id = null)
    {
        var template = id.HasValue ? new PrintTemplate(id.Value) : new PrintTemplate();
        template.TenantId = tenantId;
        template.Name = name;
        template.TemplateType = templateType;
        template.Content = content;
        template.PaperWidth = paperWidth;
        template.IsDefault = isDefault;
        // Every template starts active, and no member of this class sets the flag back to false.
        template.IsActive = true;
        template.CreatedAt = DateTime.UtcNow;
        return template;
    }

    /// <summary>
    /// Leaves TemplateType and IsDefault unchanged and stores the values without checks.
    /// </summary>
    public void UpdateContent(string name, string content, int paperWidth)
    {
        Name = name;
        Content = content;
        PaperWidth = paperWidth;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Touches only this template; it does not clear the flag on others, so this class alone does
    /// not keep a single default.
    /// </summary>
    public void SetDefault()
    {
        IsDefault = true;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike SetDefault, it leaves ModifiedAt as it was.
    /// </summary>
    public void ClearDefault() => IsDefault = false;
}
