/*
 * EF Core context that maps the dynamic forms entities into one schema and limits every query to
 * the caller's tenant. OnModelCreating first gives each entity type that implements ITenantScoped
 * a query filter built by ApplyTenantFilter. It then sets keys, indexes, lengths, delete rules and
 * a JSON column for allowed statuses. On SQLite only, it finally swaps DateTimeOffset storage for
 * a binary converter. The filters read tenant data through this instance's _tenantContext field,
 * so the values they use come from the context running the query, not from the context that built
 * the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Data.Entities;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

namespace MelnoLia.DynamicForms.Data;

/// <summary>
/// DB context for Dynamic Forms. Tenant-scoped entities get a global
/// query filter. Form definitions and custom actions without a tenant are
/// platform-global and always visible regardless of the active tenant.
/// </summary>
/// <param name="options">Database context options, supplied by the consumer at register time</param>
/// <param name="tenantContext">Tenant resolution context</param>
public class DynamicFormsDbContext(
  DbContextOptions<DynamicFormsDbContext> options,
  IDynamicFormsTenantContext tenantContext)
  : DbContext(options)
{
  /// <summary>
  /// ApplyTenantFilter finds this field by the string "_tenantContext" through reflection, so
  /// renaming it leaves GetField returning null, and building the filter then throws.
  /// </summary>
  private readonly IDynamicFormsTenantContext _tenantContext = tenantContext;

  /// <summary>Form definitions</summary>
  public DbSet<FormDefinition> FormDefinitions => Set<FormDefinition>();
  /// <summary>Field definitions (child of form definitions)</summary>
  public DbSet<FormFieldDefinition> FormFieldDefinitions => Set<FormFieldDefinition>();
  /// <summary>Action definitions (child of form definitions)</summary>
  public DbSet<FormAction> FormActions => Set<FormAction>();
  /// <summary>Custom action definitions (child of form definitions)</summary>
  public DbSet<FormCustomAction> FormCustomActions => Set<FormCustomAction>();
  /// <summary>Submissions (instances of form definitions)</summary>
  public DbSet<FormSubmission> FormSubmissions => Set<FormSubmission>();
  /// <summary>Submitted field values (child of submissions)</summary>
  public DbSet<FormSubmissionField> FormSubmissionFields => Set<FormSubmissionField>();
  /// <summary>Audit events on submissions</summary>
  public DbSet<FormSubmissionAuditEvent> FormSubmissionAuditEvents => Set<FormSubmissionAuditEvent>();
  /// <summary>Execution records for form actions (child of submissions)</summary>
  public DbSet<FormActionExecution> FormActionExecutions => Set<FormActionExecution>();

  protected override void OnModelCreating(ModelBuilder modelBuilder)
  {
    // Every table in the model lands in this schema unless an entity overrides it.
    modelBuilder.HasDefaultSchema("melnolia_dynamicforms");

    // These types let rows with a null TenantId (a platform-global form and its parts) through the
    // filter; other tenant-scoped types stay invisible without a matching tenant or super admin.
    var platformGlobalTypes = new HashSet<Type>
    {
      typeof(FormDefinition),
      typeof(FormFieldDefinition),
      typeof(FormAction),
      typeof(FormCustomAction),
    };

    // This runs before the per-entity setup below and sees every type already discovered from the
    // DbSet properties. Types that do not implement ITenantScoped get no filter at all.
    foreach (var entity in modelBuilder.Model.GetEntityTypes())
    {
      var clrType = entity.ClrType;
      if (!typeof(ITenantScoped).IsAssignableFrom(clrType)) continue;

      // Membership in platformGlobalTypes decides whether rows with a null TenantId also pass the
      // filter.
      ApplyTenantFilter(modelBuilder, clrType, platformGlobalTypes.Contains(clrType));
    }

    modelBuilder.Entity<FormDefinition>(e =>
    {
      // A form key is unique within a tenant, so two tenants may reuse the same key.
      e.HasIndex(x => new { x.TenantId, x.Key }).IsUnique();
      e.HasIndex(x => x.IsPlatformGlobal);
      e.Property(x => x.Key).HasMaxLength(255).IsRequired();
      e.Property(x => x.Title).HasMaxLength(255).IsRequired();
      e.Property(x => x.TitleResourceKey).HasMaxLength(255);

      // Deleting a definition cascades to its fields, actions and custom actions, but not to
      // submissions, which are set to Restrict below.
      e.HasMany(x => x.Fields)
        .WithOne(f => f.FormDefinition)
        .HasForeignKey(f => f.FormDefinitionId)
        .OnDelete(DeleteBehavior.Cascade);

      e.HasMany(x => x.Actions)
        .WithOne(a => a.FormDefinition)
        .HasForeignKey(a => a.FormDefinitionId)
        .OnDelete(DeleteBehavior.Cascade);

      e.HasMany(x => x.CustomActions)
        .WithOne(a => a.FormDefinition)
        .HasForeignKey(a => a.FormDefinitionId)
        .OnDelete(DeleteBehavior.Cascade);
    });

    // Stores the list as JSON text of the enum's numeric values, because no options add a string
    // enum converter. A null list is written as "[]", and blank text or JSON "null" reads back as
    // an empty list.
    var allowedStatusesConverter = new ValueConverter<List<FormSubmissionStatus>, string>(
      v => JsonSerializer.Serialize(v ?? new List<FormSubmissionStatus>(), (JsonSerializerOptions?)null),
      v => string.IsNullOrWhiteSpace(v)
        ? new List<FormSubmissionStatus>()
        : JsonSerializer.Deserialize<List<FormSubmissionStatus>>(v, (JsonSerializerOptions?)null) ?? new List<FormSubmissionStatus>());

    // The list is a mutable reference, so without this comparer an in-place Add would not count as
    // a change. The snapshot is a ToList copy, null equals empty, and the hash is order-sensitive
    // to match SequenceEqual.
    var allowedStatusesComparer = new ValueComparer<List<FormSubmissionStatus>>(
      (a, b) => (a ?? new List<FormSubmissionStatus>()).SequenceEqual(b ?? new List<FormSubmissionStatus>()),
      v => v == null ? 0 : v.Aggregate(0, (acc, s) => HashCode.Combine(acc, s.GetHashCode())),
      v => v == null ? new List<FormSubmissionStatus>() : v.ToList());

    modelBuilder.Entity<FormCustomAction>(e =>
    {
      // Custom action keys are unique per form, and a second index serves ordered listing by
      // Order.
      e.HasIndex(x => new { x.FormDefinitionId, x.Key }).IsUnique();
      e.HasIndex(x => new { x.FormDefinitionId, x.Order });
      e.Property(x => x.Key).HasMaxLength(255).IsRequired();
      e.Property(x => x.Label).HasMaxLength(255).IsRequired();
      e.Property(x => x.Icon).HasMaxLength(64);
      e.Property(x => x.HandlerKey).HasMaxLength(255).IsRequired();
      e.Property(x => x.ConfirmationPrompt).HasMaxLength(2000);
      // The '[]' SQL default matches what the converter writes for an empty list, so rows inserted
      // outside EF still read back cleanly.
      e.Property(x => x.AllowedFromStatuses)
        .HasConversion(allowedStatusesConverter)
        .HasDefaultValueSql("'[]'")
        .IsRequired()
        .Metadata.SetValueComparer(allowedStatusesComparer);
    });

    modelBuilder.Entity<FormFieldDefinition>(e =>
    {
      e.HasIndex(x => new { x.FormDefinitionId, x.Order });
      e.Property(x => x.Key).HasMaxLength(255).IsRequired();
      e.Property(x => x.Label).HasMaxLength(255).IsRequired();
      e.Property(x => x.LabelResourceKey).HasMaxLength(255);
    });

    modelBuilder.Entity<FormAction>(e =>
    {
      e.HasIndex(x => new { x.FormDefinitionId, x.Trigger, x.Order });
      e.Property(x => x.HandlerKey).HasMaxLength(255).IsRequired();
    });

    modelBuilder.Entity<FormSubmission>(e =>
    {
      e.HasIndex(x => new { x.TenantId, x.Status });
      e.HasIndex(x => x.FormDefinitionId);
      e.HasIndex(x => x.SubmittedByUserId);
      e.Property(x => x.FormKey).HasMaxLength(255);
      e.Property(x => x.SubmittedByUserId).HasMaxLength(450);
      // Restrict blocks deleting a form definition while any submission still refers to it.
      e.HasOne(x => x.FormDefinition)
        .WithMany()
        .HasForeignKey(x => x.FormDefinitionId)
        .OnDelete(DeleteBehavior.Restrict);

      // Deleting a submission removes its field values, audit events and action executions with
      // it.
      e.HasMany(x => x.Fields)
        .WithOne(f => f.Submission)
        .HasForeignKey(f => f.SubmissionId)
        .OnDelete(DeleteBehavior.Cascade);

      e.HasMany(x => x.AuditEvents)
        .WithOne(a => a.Submission)
        .HasForeignKey(a => a.SubmissionId)
        .OnDelete(DeleteBehavior.Cascade);

      e.HasMany(x => x.ActionExecutions)
        .WithOne(a => a.Submission)
        .HasForeignKey(a => a.SubmissionId)
        .OnDelete(DeleteBehavior.Cascade);
    });

    modelBuilder.Entity<FormSubmissionField>(e =>
    {
      // Each field key can appear only once in a submission.
      e.HasIndex(x => new { x.SubmissionId, x.Key }).IsUnique();
      e.Property(x => x.Key).HasMaxLength(255).IsRequired();
    });

    modelBuilder.Entity<FormSubmissionAuditEvent>(e =>
    {
      e.HasIndex(x => new { x.SubmissionId, x.OccurredAt });
      e.Property(x => x.EventType).HasMaxLength(255).IsRequired();
      e.Property(x => x.ActorUserId).HasMaxLength(450);
    });

    modelBuilder.Entity<FormActionExecution>(e =>
    {
      // AttemptNumber is part of the unique key, so each retry of the same handler and custom
      // action on a submission needs a new attempt number.
      e.HasIndex(x => new { x.SubmissionId, x.HandlerKey, x.CustomActionKey, x.AttemptNumber }).IsUnique();
      e.HasIndex(x => x.Status);
      e.Property(x => x.HandlerKey).HasMaxLength(255).IsRequired();
      // CustomActionKey is required and defaults to an empty string, so executions that are not
      // tied to a custom action still carry a non-null value in the unique index.
      e.Property(x => x.CustomActionKey).HasMaxLength(255).IsRequired().HasDefaultValue(string.Empty);
      // Both action links are optional, and Restrict stops deleting an action or custom action
      // that has execution records.
      e.HasOne(x => x.FormAction)
        .WithMany()
        .HasForeignKey(x => x.FormActionId)
        .OnDelete(DeleteBehavior.Restrict)
        .IsRequired(false);
      e.HasOne(x => x.FormCustomAction)
        .WithMany()
        .HasForeignKey(x => x.FormCustomActionId)
        .OnDelete(DeleteBehavior.Restrict)
        .IsRequired(false);
    });

    // SQLite cannot ORDER BY DateTimeOffset values;
    // convert them to their binary representation.
    if (string.Equals(Database.ProviderName, "Microsoft.EntityFrameworkCore.Sqlite", StringComparison.Ordinal))
    {
      // One converter instance is shared by every nullable and non-nullable DateTimeOffset
      // property. Because this runs after all other configuration, it covers every entity type.
      var dateTimeOffsetConverter = new DateTimeOffsetToBinaryConverter();
      foreach (var entity in modelBuilder.Model.GetEntityTypes())
      {
        foreach (var property in entity.GetProperties())
        {
          if (property.ClrType == typeof(DateTimeOffset) || property.ClrType == typeof(DateTimeOffset?))
          {
            property.SetValueConverter(dateTimeOffsetConverter);
          }
        }
      }
    }
  }

  /// <summary>
  /// Builds e =&gt; IsSuperAdmin || e.TenantId == CurrentTenantId, adding || e.TenantId == null
  /// when allowed. For a non-admin in tenant A, a tenant A row passes and a tenant B row is hidden.
  /// A null-tenant row passes only for the four platform-global types.
  /// </summary>
  private void ApplyTenantFilter(ModelBuilder modelBuilder, Type clrType, bool allowsPlatformGlobal)
  {
    // Filter: (current IsSuperAdmin) OR e.TenantId == CurrentTenantId
    //         [+ OR e.TenantId == null when allowsPlatformGlobal]
    var parameter = Expression.Parameter(clrType, "e");
    // Expression.Equal needs both sides to have one type, so TenantId must match CurrentTenantId's
    // type. The null check below also needs that type to be Guid?.
    var tenantIdProperty = Expression.Property(parameter, nameof(ITenantScoped.TenantId));

    var tenantContextField = typeof(DynamicFormsDbContext).GetField(
      "_tenantContext", BindingFlags.NonPublic | BindingFlags.Instance)!;
    // The filter reads the field off this context rather than baking in the current value, so
    // tenant and admin state are read each time a query runs.
    var tenantContextConstant = Expression.Field(Expression.Constant(this), tenantContextField);
    var isSuperAdmin = Expression.Property(tenantContextConstant, nameof(IDynamicFormsTenantContext.IsSuperAdmin));
    var currentTenantId = Expression.Property(tenantContextConstant, nameof(IDynamicFormsTenantContext.CurrentTenantId));

    var tenantEquals = Expression.Equal(tenantIdProperty, currentTenantId);

    // OrElse short-circuits, so a super admin sees every row regardless of tenant.
    Expression body = Expression.OrElse(isSuperAdmin, tenantEquals);

    if (allowsPlatformGlobal)
    {
      var nullGuid = Expression.Constant(null, typeof(Guid?));
      var tenantIsNull = Expression.Equal(tenantIdProperty, nullGuid);
      body = Expression.OrElse(body, tenantIsNull);
    }

    // The non-generic Lambda takes its delegate type from the parameter's CLR type, which the
    // non-generic entity builder needs for HasQueryFilter.
    var lambda = Expression.Lambda(body, parameter);
    modelBuilder.Entity(clrType).HasQueryFilter(lambda);
  }
}
