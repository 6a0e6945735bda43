/*
 * Builds the module's database schema: form definitions with their fields, lifecycle actions and
 * custom actions, then submissions with their values and audit trail, and the recorded action
 * attempts, followed by the indexes. Up creates each parent table before the tables whose foreign
 * keys point at it, and Down drops them in the reverse dependency order. Deleting a definition
 * cascades to its fields and actions but is blocked while any submission references it, and
 * deleting a submission cascades to its values, audit entries and attempts. Enum columns hold
 * integer values, so enum order is part of the stored data.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MelnoLia.DynamicForms.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table lives in this dedicated schema, created first so the CreateTable calls
            // can target it; Down drops only the tables and leaves the schema in place.
            migrationBuilder.EnsureSchema(
                name: "melnolia_dynamicforms");

            // Root table with no foreign keys, so it is created first. TenantId is nullable
            // because platform-global forms carry none; Key and Title are capped at 255 characters
            // and timestamps keep their time zone.
            migrationBuilder.CreateTable(
                name: "FormDefinitions",
                schema: "melnolia_dynamicforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: true),
                    Key = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Title = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    TitleResourceKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    TitleOverridesJson = table.Column<string>(type: "text", nullable: true),
                    IsPlatformGlobal = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here; uniqueness of a form key within a
                    // tenant comes from a separate index further down.
                    table.PrimaryKey("PK_FormDefinitions", x => x.Id);
                });

            // Trigger holds the enum's integer value, e.g. 1 for Approve, and Order is a plain
            // integer the runner sorts by; ConfigJson is unbounded text handed to the handler.
            migrationBuilder.CreateTable(
                name: "FormActions",
                schema: "melnolia_dynamicforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: true),
                    FormDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    HandlerKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Trigger = table.Column<int>(type: "integer", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    ConfigJson = table.Column<string>(type: "text", nullable: true),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormActions", x => x.Id);
                    // Cascade: deleting a definition deletes its lifecycle actions, unless an
                    // execution row still references one of them, because that foreign key
                    // restricts.
                    table.ForeignKey(
                        name: "FK_FormActions_FormDefinitions_FormDefinitionId",
                        column: x => x.FormDefinitionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AllowedFromStatuses is text with a '[]' default, an empty list, which the entity
            // treats as allowed from any status; Icon is capped at 64 characters and
            // ConfirmationPrompt at 2000.
            migrationBuilder.CreateTable(
                name: "FormCustomActions",
                schema: "melnolia_dynamicforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: true),
                    FormDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Label = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Icon = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    AllowedFromStatuses = table.Column<string>(type: "text", nullable: false, defaultValueSql: "'[]'"),
                    HandlerKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    ConfigJson = table.Column<string>(type: "text", nullable: true),
                    ButtonStyle = table.Column<string>(type: "text", nullable: true),
                    RequiresConfirmation = table.Column<bool>(type: "boolean", nullable: false),
                    ConfirmationPrompt = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormCustomActions", x => x.Id);
                    // Cascades from the definition like lifecycle actions, with the same block
                    // when execution rows name the custom action.
                    table.ForeignKey(
                        name: "FK_FormCustomActions_FormDefinitions_FormDefinitionId",
                        column: x => x.FormDefinitionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Type is free text rather than an enum column, so any type name fits; HelpText and
            // ConfigJson are unbounded text.
            migrationBuilder.CreateTable(
                name: "FormFieldDefinitions",
                schema: "melnolia_dynamicforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: true),
                    FormDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Label = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    HelpText = table.Column<string>(type: "text", nullable: true),
                    Type = table.Column<string>(type: "text", nullable: true),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    ConfigJson = table.Column<string>(type: "text", nullable: true),
                    LabelResourceKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    LabelOverridesJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormFieldDefinitions", x => x.Id);
                    // Fields are removed with their definition; stored submission values reference
                    // a field only through FieldDefinitionId without a foreign key, so they stay
                    // when the field row goes.
                    table.ForeignKey(
                        name: "FK_FormFieldDefinitions_FormDefinitions_FormDefinitionId",
                        column: x => x.FormDefinitionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FormKey is kept beside FormDefinitionId; the submitter id is capped at 450
            // characters while DecisionByUserId is unbounded. Status holds the enum value, e.g. 0
            // for Draft and 3 for Approved.
            migrationBuilder.CreateTable(
                name: "FormSubmissions",
                schema: "melnolia_dynamicforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: true),
                    FormDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    FormKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    SubmittedByUserId = table.Column<string>(type: "character varying(450)", maxLength: 450, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SubmittedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DecisionAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DecisionByUserId = table.Column<string>(type: "text", nullable: true),
                    DecisionNote = table.Column<string>(type: "text", nullable: true),
                    MetadataJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormSubmissions", x => x.Id);
                    // Restrict: a definition that any submission references cannot be deleted; the
                    // delete fails until those submissions are removed.
                    table.ForeignKey(
                        name: "FK_FormSubmissions_FormDefinitions_FormDefinitionId",
                        column: x => x.FormDefinitionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each attempt references its submission and, through two nullable foreign keys, the
            // lifecycle action or the custom action that ran; the entity sets one or the other.
            // CustomActionKey is non-null with a default, so every row has a value for the unique
            // index to compare.
            migrationBuilder.CreateTable(
                name: "FormActionExecutions",
                schema: "melnolia_dynamicforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: true),
                    SubmissionId = table.Column<Guid>(type: "uuid", nullable: false),
                    FormActionId = table.Column<Guid>(type: "uuid", nullable: true),
                    FormCustomActionId = table.Column<Guid>(type: "uuid", nullable: true),
                    HandlerKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Trigger = table.Column<int>(type: "integer", nullable: false),
                    AttemptNumber = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    OutputJson = table.Column<string>(type: "text", nullable: true),
                    ErrorMessage = table.Column<string>(type: "text", nullable: true),
                    ErrorCode = table.Column<string>(type: "text", nullable: true),
                    StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CompletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Source = table.Column<string>(type: "text", nullable: true),
                    CustomActionKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false, defaultValue: "")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormActionExecutions", x => x.Id);
                    // Restrict: a lifecycle action with recorded attempts cannot be deleted, which
                    // also stops the cascade from its definition.
                    table.ForeignKey(
                        name: "FK_FormActionExecutions_FormActions_FormActionId",
                        column: x => x.FormActionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormActions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Likewise, recorded attempts keep their custom action row from being deleted.
                    table.ForeignKey(
                        name: "FK_FormActionExecutions_FormCustomActions_FormCustomActionId",
                        column: x => x.FormCustomActionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormCustomActions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a submission deletes all of its recorded attempts.
                    table.ForeignKey(
                        name: "FK_FormActionExecutions_FormSubmissions_SubmissionId",
                        column: x => x.SubmissionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormSubmissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EventType is capped at 255 characters, enough for entries such as status:approved;
            // ActorUserId is capped at 450 like the submitter id.
            migrationBuilder.CreateTable(
                name: "FormSubmissionAuditEvents",
                schema: "melnolia_dynamicforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: true),
                    SubmissionId = table.Column<Guid>(type: "uuid", nullable: false),
                    EventType = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Message = table.Column<string>(type: "text", nullable: true),
                    PayloadJson = table.Column<string>(type: "text", nullable: true),
                    ActorUserId = table.Column<string>(type: "character varying(450)", maxLength: 450, nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormSubmissionAuditEvents", x => x.Id);
                    // Audit entries are removed with their submission.
                    table.ForeignKey(
                        name: "FK_FormSubmissionAuditEvents_FormSubmissions_SubmissionId",
                        column: x => x.SubmissionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormSubmissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One stored value per field key of a submission; Value is nullable text, so an empty
            // field can be stored as null.
            migrationBuilder.CreateTable(
                name: "FormSubmissionFields",
                schema: "melnolia_dynamicforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: true),
                    SubmissionId = table.Column<Guid>(type: "uuid", nullable: false),
                    FieldDefinitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FormSubmissionFields", x => x.Id);
                    // Values are removed with their submission.
                    table.ForeignKey(
                        name: "FK_FormSubmissionFields_FormSubmissions_SubmissionId",
                        column: x => x.SubmissionId,
                        principalSchema: "melnolia_dynamicforms",
                        principalTable: "FormSubmissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the nullable foreign key so attempts can be found by lifecycle action, and
            // the restrict check on deleting an action need not scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_FormActionExecutions_FormActionId",
                schema: "melnolia_dynamicforms",
                table: "FormActionExecutions",
                column: "FormActionId");

            // Same for attempts found by custom action and the restrict check on deleting one.
            migrationBuilder.CreateIndex(
                name: "IX_FormActionExecutions_FormCustomActionId",
                schema: "melnolia_dynamicforms",
                table: "FormActionExecutions",
                column: "FormCustomActionId");

            // Lets attempts be selected by state, such as all Failed rows (value 2).
            migrationBuilder.CreateIndex(
                name: "IX_FormActionExecutions_Status",
                schema: "melnolia_dynamicforms",
                table: "FormActionExecutions",
                column: "Status");

            // Unique per submission, handler key, custom action key and attempt number. Two
            // lifecycle attempts of one handler on one submission must differ in AttemptNumber,
            // e.g. 1 and 2, while a custom action's attempts are counted apart because they carry
            // the custom action's key.
            migrationBuilder.CreateIndex(
                name: "IX_FormActionExecutions_SubmissionId_HandlerKey_CustomActionKe~",
                schema: "melnolia_dynamicforms",
                table: "FormActionExecutions",
                columns: new[] { "SubmissionId", "HandlerKey", "CustomActionKey", "AttemptNumber" },
                unique: true);

            // Matches reading a form's actions for one trigger in Order; not unique, so equal
            // Order values are accepted.
            migrationBuilder.CreateIndex(
                name: "IX_FormActions_FormDefinitionId_Trigger_Order",
                schema: "melnolia_dynamicforms",
                table: "FormActions",
                columns: new[] { "FormDefinitionId", "Trigger", "Order" });

            // A custom action key appears at most once per definition; a duplicate insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_FormCustomActions_FormDefinitionId_Key",
                schema: "melnolia_dynamicforms",
                table: "FormCustomActions",
                columns: new[] { "FormDefinitionId", "Key" },
                unique: true);

            // Supports listing a form's custom actions in Order; not unique.
            migrationBuilder.CreateIndex(
                name: "IX_FormCustomActions_FormDefinitionId_Order",
                schema: "melnolia_dynamicforms",
                table: "FormCustomActions",
                columns: new[] { "FormDefinitionId", "Order" });

            // Supports finding the platform-global forms that every tenant can see.
            migrationBuilder.CreateIndex(
                name: "IX_FormDefinitions_IsPlatformGlobal",
                schema: "melnolia_dynamicforms",
                table: "FormDefinitions",
                column: "IsPlatformGlobal");

            // A form key is unique within a tenant, so re-creating an existing key in the same
            // tenant fails at insert.
            migrationBuilder.CreateIndex(
                name: "IX_FormDefinitions_TenantId_Key",
                schema: "melnolia_dynamicforms",
                table: "FormDefinitions",
                columns: new[] { "TenantId", "Key" },
                unique: true);

            // Supports reading a form's fields in Order; not unique.
            migrationBuilder.CreateIndex(
                name: "IX_FormFieldDefinitions_FormDefinitionId_Order",
                schema: "melnolia_dynamicforms",
                table: "FormFieldDefinitions",
                columns: new[] { "FormDefinitionId", "Order" });

            // Lets a submission's audit trail be read in time order.
            migrationBuilder.CreateIndex(
                name: "IX_FormSubmissionAuditEvents_SubmissionId_OccurredAt",
                schema: "melnolia_dynamicforms",
                table: "FormSubmissionAuditEvents",
                columns: new[] { "SubmissionId", "OccurredAt" });

            // A submission holds at most one value row per field key.
            migrationBuilder.CreateIndex(
                name: "IX_FormSubmissionFields_SubmissionId_Key",
                schema: "melnolia_dynamicforms",
                table: "FormSubmissionFields",
                columns: new[] { "SubmissionId", "Key" },
                unique: true);

            // Indexes the foreign key to definitions, also used by the restrict check when a
            // definition is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_FormSubmissions_FormDefinitionId",
                schema: "melnolia_dynamicforms",
                table: "FormSubmissions",
                column: "FormDefinitionId");

            // Lets submissions be found by the user who submitted them.
            migrationBuilder.CreateIndex(
                name: "IX_FormSubmissions_SubmittedByUserId",
                schema: "melnolia_dynamicforms",
                table: "FormSubmissions",
                column: "SubmittedByUserId");

            // Tenant-first index for listing one tenant's submissions by status, e.g. all
            // Submitted rows (value 1).
            migrationBuilder.CreateIndex(
                name: "IX_FormSubmissions_TenantId_Status",
                schema: "melnolia_dynamicforms",
                table: "FormSubmissions",
                columns: new[] { "TenantId", "Status" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops tables holding foreign keys before the tables they point to; attempts go
            // first because they reference actions, custom actions and submissions.
            migrationBuilder.DropTable(
                name: "FormActionExecutions",
                schema: "melnolia_dynamicforms");

            // Fields, audit entries and stored values depend only on definitions or submissions,
            // so they can go next in any order among themselves.
            migrationBuilder.DropTable(
                name: "FormFieldDefinitions",
                schema: "melnolia_dynamicforms");

            migrationBuilder.DropTable(
                name: "FormSubmissionAuditEvents",
                schema: "melnolia_dynamicforms");

            migrationBuilder.DropTable(
                name: "FormSubmissionFields",
                schema: "melnolia_dynamicforms");

            // Actions and custom actions can be dropped once no attempt table references them.
            migrationBuilder.DropTable(
                name: "FormActions",
                schema: "melnolia_dynamicforms");

            migrationBuilder.DropTable(
                name: "FormCustomActions",
                schema: "melnolia_dynamicforms");

            // Submissions go before definitions because of their restricting foreign key.
            migrationBuilder.DropTable(
                name: "FormSubmissions",
                schema: "melnolia_dynamicforms");

            // Definitions are dropped last, since every other table depended on them.
            migrationBuilder.DropTable(
                name: "FormDefinitions",
                schema: "melnolia_dynamicforms");
        }
    }
}
