/*
 * Checks two rules of the TD10 Time Recorder plug-in. First, ChangesTracker, using the plug-in's
 * private AreEquals as its comparison, sorts stored and current user lists into added, removed and
 * updated entries. Second, PluginHelpers.GetErrorResult maps a missing code, zero and a device
 * code to results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.TimeRecorderTd10Plugin;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.ExternalOperationDtos;
using Xunit;

namespace Td10Tests
{
    public class PluginRulesTests
    {
        [Fact]
        public void ChangesTrackerSortsStoredAndNewUsersWithThePluginsComparison()
        {
            // AreEquals is private and static, so reflection binds it to a delegate; if the method
            // is renamed, GetMethod returns null and CreateDelegate throws.
            var areEquals = (Func<UserListStorage, UserListStorage, bool, bool>)Delegate.CreateDelegate(
                typeof(Func<UserListStorage, UserListStorage, bool, bool>),
                typeof(TimeRecorderTd10).GetMethod("AreEquals", BindingFlags.NonPublic | BindingFlags.Static));
            // One id per case: unchanged, card changed, name changed, only stored, only current.
            Guid same = Guid.NewGuid(), carded = Guid.NewGuid(), renamed = Guid.NewGuid(), gone = Guid.NewGuid(), added = Guid.NewGuid();
            var stored = new List<UserListStorage>
            {
                new UserListStorage { Id = same, Name = "Anna", Card = 1 },
                new UserListStorage { Id = carded, Name = "Boris", Card = 2 },
                new UserListStorage { Id = renamed, Name = "Vera", Card = 3 },
                new UserListStorage { Id = gone, Name = "Gleb", Card = 4 }
            };
            var current = new List<UserListStorage>
            {
                new UserListStorage { Id = same, Name = "Anna", Card = 1 },
                new UserListStorage { Id = carded, Name = "Boris", Card = 22 },
                new UserListStorage { Id = renamed, Name = "Vera K", Card = 3 },
                new UserListStorage { Id = added, Name = "Dina", Card = 5 }
            };

            var changes = new ChangesTracker<UserListStorage, UserListStorage>(stored, current, areEquals);

            Assert.Equal(new[] { added }, changes.AddedItems.Select(x => x.Id));
            Assert.Equal(new[] { gone }, changes.RemovedItems.Select(x => x.Id));
            // Updated entries follow stored-list order, so the card change (22) comes before the
            // rename (3), and unchanged Anna is left out.
            Assert.Equal(new[] { 22, 3 }, changes.UpdatedItems.Select(x => x.Card));
            Assert.Equal("Vera K", changes.UpdatedItems[1].Name);
            // UpdatedItemsOld holds the stored versions at the same indexes as UpdatedItems.
            Assert.Equal(new[] { 2, 3 }, changes.UpdatedItemsOld.Select(x => x.Card));
            Assert.Equal("Vera", changes.UpdatedItemsOld[1].Name);
        }

        [Fact]
        public void GetErrorResultMapsMissingZeroAndDeviceCodes()
        {
            // A null code yields error 10000, while zero means success and yields no result.
            Assert.Equal(10000, PluginHelpers.GetErrorResult(null, null).ErrorCode);
            Assert.Null(PluginHelpers.GetErrorResult(0, null));
            var error = PluginHelpers.GetErrorResult((int)EnumErrorCodes.EmployeeNotFound, null);
            Assert.Equal((int)EnumErrorCodes.EmployeeNotFound, error.ErrorCode);
            // The message is the enum member's value string, and it must not be empty.
            Assert.Equal(EnumErrorCodes.EmployeeNotFound.GetEnumMemberValue(), error.ErrorMessage);
            Assert.NotEmpty(error.ErrorMessage);
        }
    }
}
