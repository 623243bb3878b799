using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Categories;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Reporting;
using Shared.Storage.Teams;
using Shared.Storage.Timesheets;
using Shared.Storage.Users;
using Xunit;

namespace Backend.Tests.Domain
{
    public class DomainStoreTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task Category_AndGroup_SaveListAndDelete()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var categories = storage.Resolve<ICategoryDatabase>();
                var group = CategoryGroup.CreateNew(new CategoryGroupKey("CyveTor/Generic/Group", "h1"), "k1", "Meetings", ReportGroupType.Tag);

                var category = await categories.SetCategoryAsync(new[] { group }, " Work ", None);
                // The name is trimmed and found again ignoring case.
                var again = await categories.SetCategoryAsync(new CategoryGroup[0], "WORK", None);

                Assert.Equal(category.CategoryId, again.CategoryId);
                Assert.Equal(new[] { "Work" }, (await categories.GetAllCategoriesAsync(None)).Select(c => c.Name));
                Assert.Equal(category.CategoryId, (await categories.GetCategoryGroupsAsync("work", None)).Single().CategoryId);
                Assert.Equal(category.CategoryId, await categories.GetCurrentCategoryIdAsync(None));

                await categories.DeleteCategoryAsync(category.CategoryId, None);

                Assert.Empty(await categories.GetAllCategoriesAsync(None));
                Assert.Equal(0, (await categories.GetAllCategoryGroupsAsync(None)).Single().CategoryId);
                await Assert.ThrowsAsync<Exception>(() => categories.DeleteCategoryAsync(category.CategoryId, None));
            }
        }

        [Fact]
        public async Task Team_WithTwoMembers_SavesAndDeletes()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var teams = storage.Resolve<TeamDatabase>();
                var saved = storage.Resolve<IObservable<TeamSaved>>();
                TeamSaved lastSaved = null;
                using (saved.Subscribe(s => lastSaved = s))
                {
                    var team = await teams.SaveAsync(Team.CreateFromValues(0, "Support", new[] { new TeamMember(1, null), TeamMember.Parse("2;Laptop") }, null, DateTime.UtcNow), None);

                    var read = (await teams.GetAllAsync(None)).Single();
                    Assert.Equal("Support", read.Name);
                    Assert.Equal(new[] { "1", "2;Laptop" }, read.Members.Select(m => m.Format()));
                    Assert.Same(team, lastSaved.TeamAfterSave);

                    await teams.DeleteAsync(team.TeamId, None);
                    Assert.Empty(await teams.GetAllAsync(None));
                    Assert.Null(lastSaved.TeamAfterSave);
                }
            }
        }

        [Fact]
        public async Task User_AndItsSettings_SaveAndReadBack()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var users = storage.Resolve<IUserDatabase>();
                var user = await users.SaveAsync(new ServerUser { UserType = UserType.CyveTor, UserKey = "ann", Username = "Ann", Name = "Ann B", ActiveStatus = (int)ServerUserStatus.Active }, None);

                var settings = storage.Resolve<IUserSettingsDatabase>();
                await settings.SaveAsync(new UserSettings { OwnerId = user.UserId, TagKeyShortcuts = new[] { new TagKeyShortcut { Key = '1', DisplayName = "Email", Color = "#fff" } } }, None);

                var read = (await users.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(UserType.CyveTor, "ann"), None)).Single();
                Assert.Equal((user.UserId, "Ann", "Ann B"), (read.UserId, read.Username, read.Name));
                Assert.Equal("Email", (await settings.GetAsync(user.UserId, None)).TagKeyShortcuts.Single().DisplayName);
            }
        }

        [Fact]
        public async Task DeletedUser_IsOnlyMarkedAsDeleted()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var users = storage.Resolve<IUserDatabase>();
                var user = await users.SaveAsync(new ServerUser { UserType = UserType.Windows, UserKey = "S-1-5-21", Username = "ann" }, None);

                await users.DeleteAsync(user.UserId, None);

                Assert.Empty(await users.GetAllUsersAsync(None));
                Assert.Equal(user.UserId, (await users.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted, None)).Single().UserId);
            }
        }

        [Fact]
        public async Task Timesheets_OfOneOwner_DeleteAllLeavesNone()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var timesheets = storage.Resolve<ITimesheetDatabase>();
                await timesheets.SaveAsync(new Timesheet { OwnerId = 7, Name = "Weekly", DateRangeType = 2 }, None);
                await timesheets.SaveAsync(new Timesheet { OwnerId = 7, Name = "Monthly", UseDecimalFormat = true }, None);
                await timesheets.SaveAsync(new Timesheet { OwnerId = 8, Name = "Other" }, None);

                var owned = await timesheets.GetAllByOwnerIdAsync(7, None);
                Assert.Equal(new[] { "Monthly", "Weekly" }, owned.Select(t => t.Name).OrderBy(n => n));
                Assert.Equal(2, owned.Single(t => t.Name == "Weekly").DateRangeType);

                Assert.Equal(2, await timesheets.DeleteAllByOwnerIdAsync(7, None));
                Assert.Empty(await timesheets.GetAllByOwnerIdAsync(7, None));
                Assert.Single(await timesheets.GetAllByOwnerIdAsync(8, None));
            }
        }

        [Fact]
        public async Task Timesheet_OwnerCannotChange()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var timesheets = storage.Resolve<ITimesheetDatabase>();
                var timesheet = await timesheets.SaveAsync(new Timesheet { OwnerId = 7, Name = "Weekly" }, None);

                timesheet.OwnerId = 8;
                await Assert.ThrowsAsync<InvalidOperationException>(() => timesheets.SaveAsync(timesheet, None));

                timesheet.TimesheetId = 99;
                await Assert.ThrowsAsync<DBConcurrencyException>(() => timesheets.SaveAsync(timesheet, None));
            }
        }

        [Fact]
        public async Task QuickBooksSettings_SaveAndReadBack()
        {
            using (var storage = await TestStorage.CreateAsync())
            {
                var quickBooks = storage.Resolve<IQuickBooksSettingsDatabase>();
                Assert.Null(await quickBooks.GetSingleAsync(None));

                var saved = await quickBooks.SaveAsync(new QuickBooksSettings { JobItem = "Customer", IsItemUnderJob = true, Billable = 2 }, None);
                saved.NotesText = "Notes";
                await quickBooks.SaveAsync(saved, None);

                var read = await quickBooks.GetSingleAsync(None);
                Assert.Equal(("Customer", true, 2, "Notes"), (read.JobItem, read.IsItemUnderJob, read.Billable, read.NotesText));
            }
        }
    }
}
