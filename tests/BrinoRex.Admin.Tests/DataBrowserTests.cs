/*
 * Tests the data server admin pages (data browser, server detail, managed table editor, and user
 * data summary) against the in-process data API. Most tests sign in as the admin and save a data
 * server entry with id "ds", which is then passed to each model or page as its server id. Models
 * are built with CreateModelAsync and then waited on with WaitUntilAsync, since they start loading
 * without awaiting. Rendered pages are checked with WaitForAssertion. Tests that change server
 * data undo it, either through the page under test or in a finally block.
 */
using System.Text;
using System.Text.RegularExpressions;
using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Admin.AccessControl;
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

/// <summary>The data server pages against the stand-in data API. One class, so its tests run one at a time.</summary>
public class DataBrowserTests : AdminTestContext
{
    /// <summary>
    /// The id "ds" is the server id the models and pages below are given, and the base URL is the
    /// same data API address the configuration names.
    /// </summary>
    private async Task<AdminServer> SignedInDataServerAsync()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        return await SaveServerAsync(new AdminServer { Id = "ds", Name = "Stand-in Data", Type = ServerType.DataServer, BaseUrl = "http://127.0.0.1:5080/dataserver" });
    }

    private async Task<AdminDataBrowserPageModel> BrowserAsync(string ns = "", string table = "")
    {
        await SignedInDataServerAsync();
        // The arguments after "ds" are the namespace and table to open, followed by four more
        // strings left empty here.
        var model = await CreateModelAsync<AdminDataBrowserPageModel>("ds", ns, table, "", "", "", "");
        // With no namespace or table given, the model picks a table itself, which the first test
        // shows to be notes.
        await WaitUntilAsync(() => !model.Loading && model.SelectedTable is not null);
        return model;
    }

    [Fact]
    public async Task BrowserListsNamespacesAndTablesAndPagesFilteredSortedRows()
    {
        var model = await BrowserAsync();
        // The data API has two namespaces, listed in this order.
        Assert.Equal(["_default", "crm"], model.Namespaces!.Select(ns => ns.Namespace));
        Assert.Equal("notes", model.SelectedTable);

        await model.HandleNamespaceChanged("crm");
        await model.HandleTableChanged("contacts");
        model.HandleStructuredFieldChanged("company");
        model.HandleStructuredOperatorChanged("eq");
        model.HandleStructuredValueChanged("Acme");
        model.HandleSortFieldChanged("score");
        model.HandleSortDescendingChanged(true);
        // Only one row is asked for: TotalCount still counts both rows that match the filter,
        // while Items holds the first row in descending score order.
        var page = await model.ProvideGridItemsAsync(new AdminDataGridRequest(0, 1, null, null), CancellationToken.None);

        Assert.Equal(2, page.TotalCount);
        Assert.Equal("Cid", Assert.Single(page.Items).Data.GetProperty("name").GetString());
    }

    [Fact]
    public async Task RowDetailShowsTheRowsHistory()
    {
        var model = await BrowserAsync("_default", "notes");
        // The managed table definition arrives separately from the table selection, so the test
        // waits for it too.
        await WaitUntilAsync(() => model.SelectedManagedTableDefinition is not null);
        // Deleted rows are included so that the deleted row notes-12 is in the grid.
        model.HandleIncludeDeletedChanged(true);
        var rows = await model.ProvideGridItemsAsync(new AdminDataGridRequest(0, 50, null, null), CancellationToken.None);

        await model.HandleViewRow(rows.Items.Single(row => row.RowId == "notes-12"));
        // The row's history lists the delete before the insert.
        Assert.Equal(["delete", "insert"], model.SelectedRowHistory!.Select(version => version.Operation));
    }

    [Fact]
    public async Task ExportDownloadsTheFilteredRows()
    {
        var model = await BrowserAsync("_default", "notes");
        await model.HandleFilterByUser(DemoUsers.Bob.UserId);
        // Export hands its download to the page through a JS eval call, which LocalStorage
        // records.
        await model.HandleExport();

        // The last eval script is searched for the first run of forty or more base64 characters,
        // which is decoded as the UTF-8 JSON export.
        string Exported() => Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match((string)LocalStorage.Calls.Last(call => call.Identifier == "eval").Arguments[0]!, "[A-Za-z0-9+/=]{40,}").Value));
        var script = (string)LocalStorage.Calls.Last(call => call.Identifier == "eval").Arguments[0]!;
        var json = Exported();
        // The download name joins the namespace, table and filtered user id, and the JSON holds
        // three rows, none of them from another user.
        Assert.Contains($"_default_notes_{DemoUsers.Bob.UserId}_export.json", script);
        Assert.Equal(3, Regex.Matches(json, "\"rowId\"").Count);
        Assert.DoesNotContain(DemoUsers.Alice.UserId, json);

        // The second export is from another table, and all 60 of its rows are counted.
        var activity = await BrowserAsync("crm", "activity");
        await activity.HandleExport();
        Assert.Equal(60, Regex.Matches(Exported(), "\"rowId\"").Count);
    }

    [Fact]
    public async Task ACreateDialogAskedForInANamespaceOpensThere()
    {
        await SignedInDataServerAsync();
        // The fourth argument names a namespace and the last asks for the create dialog, so the
        // editor opens set to crm.
        var model = await CreateModelAsync<AdminDataBrowserPageModel>("ds", "", "", "crm", "", "", "create");
        await WaitUntilAsync(() => model.TableEditorOpen);
        Assert.Equal("crm", model.GetCreateNamespace());
    }

    [Fact]
    public async Task ManagedTableIsSavedReadBackAndDeleted()
    {
        var model = await BrowserAsync();
        var service = Services.GetRequiredService<IDataServerAdminService>();
        await model.HandleOpenCreateTable();
        var request = new ManagedTableUpsertRequest("crm", "deals", "user", "Deals", null, "last_write_wins", true, true, null, ["title"], null, false, 100, "snapshot",
            [new ColumnDefinitionInfo("title", "string"), new ColumnDefinitionInfo("amount", "number")]);
        // A null TableEditorError means the save was accepted; the definition is then read back
        // straight from the service.
        await model.SaveManagedTableAsync(request, null);
        Assert.Null(model.TableEditorError);

        var saved = await service.GetManagedTableDefinitionAsync("http://127.0.0.1:5080/dataserver", "crm", "deals");
        Assert.Equal(("Deals", 100, "snapshot"), (saved!.DisplayName, saved.MaxRowsPerUser, saved.HistoryMode));
        Assert.Equal("deals", model.SelectedTable);

        // Deleting goes through the manage dialog and its confirm step, after which the service no
        // longer finds the table.
        await model.HandleOpenManageTable();
        model.HandleOpenDeleteManagedTableConfirm();
        await model.HandleDeleteManagedTableAsync();
        Assert.Null(await service.GetManagedTableDefinitionAsync("http://127.0.0.1:5080/dataserver", "crm", "deals"));
    }

    [Fact]
    public async Task ServerDetailTestsTheConnectionAndLoadsTheOverview()
    {
        await SignedInDataServerAsync();
        var model = await CreateModelAsync<AdminServerDetailPageModel>("ds");
        // Both the overview and the namespace list load in the background, so the test waits for
        // each.
        await WaitUntilAsync(() => model.DataServerOverview is not null && model.Namespaces is not null);

        Assert.True(model.ConnectionResult!.Success);
        Assert.Equal(2, model.DataServerOverview!.NamespaceCount);
        Assert.True(model.DataServerOverview.ManagedTableCount >= 2);
    }

    [Fact]
    public async Task ATableOpenedFromItsAddressShowsItsRowsWithoutAClick()
    {
        await SignedInDataServerAsync();
        // Only the route parameters are given, and rows must appear with no selection made.
        var page = Render<AdminDataBrowserPage>(parameters => parameters.Add(p => p.ServerId, "ds").Add(p => p.Namespace, "crm").Add(p => p.Table, "contacts"));
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".admin-data-row")), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ServerDetailsOpenNamespaceListsATableCreatedAfterItOpened()
    {
        await SignedInDataServerAsync();
        var page = Render<AdminServerDetailPage>(parameters => parameters.Add(p => p.ServerId, "ds"));
        page.WaitForAssertion(() => Assert.Contains("crm (", page.Markup), TimeSpan.FromSeconds(10));
        // The ontoggle event on the crm details element is what loads its tables.
        await page.InvokeAsync(() => page.FindAll("details").Single(details => details.TextContent.Contains("crm (")).TriggerEvent("ontoggle", EventArgs.Empty));
        page.WaitForAssertion(() => Assert.Contains("Contacts", page.Find(".admin-server-table").ParentElement!.TextContent), TimeSpan.FromSeconds(10));

        var service = Services.GetRequiredService<IDataServerAdminService>();
        // The table is created through the service after the page opened, so only the Refresh
        // button can bring it into view.
        await service.UpsertManagedTableAsync("http://127.0.0.1:5080/dataserver", new ManagedTableUpsertRequest("crm", "leads", "user", "Leads", null, "last_write_wins", true, true, null, [], null, false, null, "off",
            [new ColumnDefinitionInfo("title", "string")]));
        try
        {
            await page.InvokeAsync(() => page.FindAll("button").Single(button => button.TextContent.Contains("Refresh")).Click());
            page.WaitForAssertion(() => Assert.Contains("Leads", page.Markup), TimeSpan.FromSeconds(10));
        }
        finally
        {
            // The table is deleted even if the check fails, so other tests see crm as seeded.
            await service.DeleteManagedTableAsync("http://127.0.0.1:5080/dataserver", "crm", "leads");
        }
    }

    [Fact]
    public void TheTableEditorKeepsANewTablesFieldsAfterARefusal()
    {
        // The editor is opened for a new table in crm and the namespace input is changed to sales,
        // then the component is rendered again with an Error parameter.
        var editor = Render<SxManagedTableEditor>(parameters => parameters.Add(p => p.Open, true).Add(p => p.IsNew, true).Add(p => p.DefaultNamespace, "crm"));
        editor.FindAll("input").First(input => input.GetAttribute("value") == "crm").Change("sales");
        editor.Render(parameters => parameters.Add(p => p.Error, "The row limit must be a whole number."));
        // The value typed before the refusal must survive the parameter update.
        Assert.Contains(editor.FindAll("input"), input => input.GetAttribute("value") == "sales");
    }

    [Fact]
    public async Task SummaryPageCountsOneUsersRows()
    {
        await SignedInDataServerAsync();
        var page = Render<AdminUserDataSummaryPage>(parameters => parameters.Add(p => p.ServerId, "ds").Add(p => p.UserId, DemoUsers.Bob.UserId));
        page.WaitForAssertion(() => Assert.Contains($"4 rows of {DemoUsers.Bob.UserId} in 2 packages", page.Find(".sx-user-data-summary-total").TextContent), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ARefusedRequestShowsTheSignInAgainBar()
    {
        await SignedInDataServerAsync();
        var client = Services.GetRequiredService<AdminAccessControlApiClient>();
        // Suspending the signed-in admin makes the data requests fail authorisation, so the page
        // shows the sign-in bar and the service flags the error.
        await client.UpdateUserAsync(DemoUsers.Admin.UserId, new UpdateUserRequest(DemoUsers.Admin.DisplayName, AccessControlUserStatus.Suspended, "en-US", "UTC", null), CancellationToken.None);
        try
        {
            var page = Render<AdminDataBrowserPage>(parameters => parameters.Add(p => p.ServerId, "ds"));
            page.WaitForAssertion(() => Assert.Contains("Sign in again", page.Markup), TimeSpan.FromSeconds(10));
            Assert.True(Services.GetRequiredService<IDataServerAdminService>().HasAuthorizationError);
        }
        finally
        {
            // The admin is set back to Active even if the checks fail, so later tests can still
            // sign in.
            await client.UpdateUserAsync(DemoUsers.Admin.UserId, new UpdateUserRequest(DemoUsers.Admin.DisplayName, AccessControlUserStatus.Active, "en-US", "UTC", null), CancellationToken.None);
        }
    }
}
