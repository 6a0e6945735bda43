/*
 * Drives the form-definition controller directly through the harness, and each test gets its own
 * migrated database. The first test follows one tenant's form through create, conflicting create,
 * cross-tenant read, an update that keeps field and action ids, and delete. The second shows that
 * platform-global forms need the SuperAdmin role to create or change. It also shows they are
 * visible to other tenants only when List includes them, can be submitted by any tenant, and can
 * be moved between tenant and platform scope subject to key uniqueness. The third collects
 * requests that Create refuses with 400.
 */
using MelnoLia.DynamicForms.Abstractions;
using MelnoLia.DynamicForms.Controllers;
using Microsoft.AspNetCore.Mvc;
using static MelnoLia.DynamicForms.Tests.ModuleHarness;

namespace MelnoLia.DynamicForms.Tests;

public sealed class FormDefinitionsTests
{
    [Fact]
    public async Task Tenant_form_crud_is_scoped_to_its_tenant()
    {
        await using var h = await StartAsync();
        var form = await h.CreateFormAsync(TenantA, "access-request",
            new FormActionRequest { HandlerKey = "send-email", Trigger = FormActionTrigger.Approve, IsEnabled = true });
        Assert.Equal(TenantA, form.TenantId);

        // A second form with the same key in the same tenant is refused with 409.
        var duplicate = await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA),
            c => c.Create(new CreateFormDefinitionRequest { Key = "access-request", Title = "again" }, default));
        Assert.Equal(409, Status(duplicate));
        // Surrounding spaces do not make a new key, so the padded request also yields 409.
        var padded = await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA),
            c => c.Create(new CreateFormDefinitionRequest { Key = " access-request ", Title = "again" }, default));
        Assert.Equal(409, Status(padded));

        // Tenant B gets 404, not 403, for tenant A's form, so a cross-tenant read looks the same
        // as an unknown id.
        var otherTenant = await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantB), c => c.GetById(form.Id, default));
        Assert.Equal(404, Status(otherTenant));

        // Passing the existing field and action ids makes the update edit those rows in place, and
        // the assertions below check that the ids survive while the label and handler change.
        var update = new UpdateFormDefinitionRequest
        {
            Title = "Access request",
            IsActive = true,
            Fields = { new FormFieldDefinitionRequest { Id = form.Fields[0].Id, Key = "name", Label = "Full name" } },
            Actions = { new FormActionRequest { Id = form.Actions[0].Id, HandlerKey = "webhook", Trigger = FormActionTrigger.Submit, IsEnabled = true } },
        };
        var updated = Body(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA), c => c.Update(form.Id, update, default)));
        Assert.Equal("Access request", updated.Title);
        // CreateFormAsync made two fields, name and email, and this request lists only name, so
        // Assert.Single shows the email field was dropped by the update.
        Assert.Equal(form.Fields[0].Id, Assert.Single(updated.Fields).Id);
        Assert.Equal("Full name", updated.Fields[0].Label);
        Assert.Equal((form.Actions[0].Id, "webhook"), (updated.Actions[0].Id, updated.Actions[0].HandlerKey));

        // A delete by another tenant returns NotFound and leaves the form alone; tenant A then
        // deletes it and can no longer read it.
        var deletedByOther = await h.As<FormDefinitionsController, IActionResult>(User(TenantB), c => c.Delete(form.Id, default));
        Assert.IsType<NotFoundResult>(deletedByOther);
        var deleted = await h.As<FormDefinitionsController, IActionResult>(User(TenantA), c => c.Delete(form.Id, default));
        Assert.IsType<NoContentResult>(deleted);
        Assert.Equal(404, Status(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA), c => c.GetById(form.Id, default))));
    }

    [Fact]
    public async Task Platform_global_forms_need_a_super_admin_and_are_read_by_every_tenant()
    {
        await using var h = await StartAsync();
        // The flag asks for a form with no tenant. It carries a field and a Submit webhook action
        // so that the later submission has something to execute.
        var global = new CreateFormDefinitionRequest
        {
            Key = "shared", Title = "Shared", IsPlatformGlobal = true, IsActive = true,
            Fields = { new FormFieldDefinitionRequest { Key = "text", Label = "Text", Type = "text" } },
            Actions = { new FormActionRequest { HandlerKey = "webhook", Trigger = FormActionTrigger.Submit, IsEnabled = true, ConfigJson = """{"Url":"http://receiver.test/hook"}""" } },
        };

        // A tenant user without the SuperAdmin role is refused with 403 rather than having the
        // flag ignored.
        var byTenant = await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA), c => c.Create(global, default));
        Assert.Equal(403, Status(byTenant));

        // A super admin with no active_app claim can create it, and a null TenantId marks the
        // platform scope.
        var created = Body(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(null, superAdmin: true), c => c.Create(global, default)));
        Assert.Null(created.TenantId);

        // List(true) includes platform forms beside the tenant's own, while List(false) leaves
        // them out.
        var listed = Body(await h.As<FormDefinitionsController, ActionResult<IReadOnlyList<FormDefinitionDto>>>(User(TenantB), c => c.List(true, default)));
        Assert.Contains(listed, d => d.Id == created.Id);
        var tenantOnly = Body(await h.As<FormDefinitionsController, ActionResult<IReadOnlyList<FormDefinitionDto>>>(User(TenantB), c => c.List(false, default)));
        Assert.DoesNotContain(tenantOnly, d => d.Id == created.Id);

        var read = Body(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantB), c => c.GetById(created.Id, default)));
        Assert.Equal(("text", "webhook"), (Assert.Single(read.Fields).Key, Assert.Single(read.Actions).HandlerKey));
        // A submission by tenant B against the global form is stamped with tenant B, and
        // submitting it records one webhook execution for that tenant.
        var submission = await h.CreateSubmissionAsync(TenantB, created.Id, new() { ["text"] = "love it" });
        Assert.Equal(("love it", TenantB), (submission.Values["text"], submission.TenantId));
        await h.SubmitAsync(TenantB, submission.Id);
        Assert.Single(await h.ExecutionsAsync(TenantB, submission.Id));

        var edit = new UpdateFormDefinitionRequest { Title = "Mine now", IsPlatformGlobal = true };
        // Being able to read a global form does not allow changing it: tenant B gets 403 on update
        // and a ForbidResult on delete, unlike the 404 for another tenant's form.
        Assert.Equal(403, Status(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantB), c => c.Update(created.Id, edit, default))));
        Assert.IsType<ForbidResult>(await h.As<FormDefinitionsController, IActionResult>(User(TenantB), c => c.Delete(created.Id, default)));

        // A super admin moves a tenant's form, with its fields, to the platform scope and back.
        var scoped = await h.CreateFormAsync(TenantA, "to-share");
        // The field id is passed so the field moves with the form. Tenant B can read the form
        // while it is global and gets 404 once the flag is cleared and TenantId is tenant A again.
        var share = new UpdateFormDefinitionRequest { Title = "To share", IsPlatformGlobal = true, Fields = { new FormFieldDefinitionRequest { Id = scoped.Fields[0].Id, Key = "name", Label = "Name" } } };
        Assert.Null(Body(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA, superAdmin: true), c => c.Update(scoped.Id, share, default))).TenantId);
        Assert.Single(Body(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantB), c => c.GetById(scoped.Id, default))).Fields);
        // The same request object is reused with only the flag flipped, so the title and field
        // stay as they were.
        share.IsPlatformGlobal = false;
        Assert.Equal(TenantA, Body(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA, superAdmin: true), c => c.Update(scoped.Id, share, default))).TenantId);
        Assert.Equal(404, Status(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantB), c => c.GetById(scoped.Id, default))));

        // The platform scope already holds the key "shared".
        var sameKey = await h.CreateFormAsync(TenantA, "shared");
        var clash = new UpdateFormDefinitionRequest { Title = "Shared", IsPlatformGlobal = true };
        // Moving tenant A's own "shared" form to the platform scope would make a second platform
        // form with that key, so it is refused with 409 even for a super admin.
        Assert.Equal(409, Status(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA, superAdmin: true), c => c.Update(sameKey.Id, clash, default))));
    }

    [Fact]
    public async Task Definitions_with_invalid_actions_are_refused()
    {
        await using var h = await StartAsync();
        // This helper sends a create as tenant A and keeps only the status code.
        async Task<int> Create(CreateFormDefinitionRequest r) =>
            Status(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(TenantA), c => c.Create(r, default)));

        // A title made only of whitespace counts as missing.
        Assert.Equal(400, await Create(new CreateFormDefinitionRequest { Key = "k", Title = " " }));
        // An action on the CustomActionInvoked trigger, in a request that defines no custom
        // actions, is refused.
        Assert.Equal(400, await Create(new CreateFormDefinitionRequest
        {
            Key = "k", Title = "t",
            Actions = { new FormActionRequest { HandlerKey = "webhook", Trigger = FormActionTrigger.CustomActionInvoked } },
        }));
        // Two custom actions sharing the key "escalate" are refused even though their labels
        // differ.
        Assert.Equal(400, await Create(new CreateFormDefinitionRequest
        {
            Key = "k", Title = "t",
            CustomActions =
            {
                new FormCustomActionRequest { Key = "escalate", Label = "Escalate", HandlerKey = "webhook" },
                new FormCustomActionRequest { Key = "escalate", Label = "Again", HandlerKey = "webhook" },
            },
        }));
        // A user with no tenant claim and no SuperAdmin role cannot create a form and gets 400.
        Assert.Equal(400, Status(await h.As<FormDefinitionsController, ActionResult<FormDefinitionDto>>(User(null),
            c => c.Create(new CreateFormDefinitionRequest { Key = "k", Title = "t" }, default))));
    }
}
