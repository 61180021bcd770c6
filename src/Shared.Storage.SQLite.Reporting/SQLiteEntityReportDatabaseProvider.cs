/*
 * Builds the SQLite command text for storing report entities (timelines, folders, groups, group
 * lists and their items), forming each table name by putting the constructor's prefix in front of
 * it. Every statement is scoped by @ReportId and uses named parameters that the caller must bind.
 * The methods only return strings and run nothing. Batch reads take caller-chosen parameter names
 * and expand them into an IN clause. The garbage-collection statements for folders, groups, group
 * lists and items come from a shared helper that is given the prefixed table name and its id
 * column.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.GroupReport.Sql;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.SQLite.Reporting
{
	public class SQLiteEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
	{
		/// <summary>
		/// Spliced verbatim into every table name: for example, prefix "Rpt_" gives "Rpt_Timeline".
		/// It is plain text in the statement, not a bound parameter.
		/// </summary>
		private readonly string _tablePrefix;

		public SQLiteEntityReportDatabaseProvider(string tablePrefix)
		{
			_tablePrefix = tablePrefix;

			// Built once from the same prefix and exposed through GroupTable, while the raw prefix
			// is kept for the SQL strings below.
			GroupTable = GroupReportTables.GroupTable(tablePrefix);
		}

		public DbTable GroupTable { get; }

		public string GetTimelineSql()
		{
			return
				"select TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, Other " +
				$"from {_tablePrefix}Timeline where ReportId = @ReportId";
		}

		public string CreateTimelineSql()
		{
			return
				$"insert into {_tablePrefix}Timeline " +
				"(ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, Other) " +
				"values (@ReportId, @TimelineKey, @PublishKey, @Name, @SchemaName, @SchemaVersion, @BaseSchemaName, @BaseSchemaVersion,  @OwnerId, @Other)";
		}

		/// <summary>
		/// Filters only on ReportId, so it rewrites every Timeline row of the report. TimelineKey
		/// and PublishKey are not in the set list and keep their inserted values.
		/// </summary>
		public string UpdateTimelineSql()
		{
			return
				$"update {_tablePrefix}Timeline set Name = @Name, SchemaName = @SchemaName, SchemaVersion = @SchemaVersion, " +
				"BaseSchemaName = @BaseSchemaName, BaseSchemaVersion = @BaseSchemaVersion,   OwnerId = @OwnerId, Other = @Other " +
				"where ReportId = @ReportId";
		}

		/// <summary>
		/// Written inline rather than through the helper, and removes all Timeline rows of the
		/// report.
		/// </summary>
		public string CollectTimelineGarbageSql()
		{
			return $"delete from {_tablePrefix}Timeline where ReportId = @ReportId";
		}

		public string GetFoldersSql(IEnumerable<string> folderIdParameters)
		{
			return
				$"select FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from {_tablePrefix}Folder " +
				$"where ReportId = @ReportId and FolderId in ({string.Join(",", folderIdParameters.Select(p => "@" + p))})";
		}

		public string CreateFolderSql()
		{
			return
				$"insert into {_tablePrefix}Folder(ReportId, FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other) " +
				"values (@ReportId, @FolderId, @Key, @Name, @Color, @SourceId, @CurrentChangeSequence, @CurrentChangeRandomValue, @Other)";
		}

		public string UpdateFolderSql()
		{
			return
				$"update {_tablePrefix}Folder set [Key] = @Key, Name = @Name, Color = @Color, SourceId = @SourceId, " +
				"CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and FolderId = @FolderId";
		}

		public string DeleteFolderSql()
		{
			return $"delete from {_tablePrefix}Folder where ReportId = @ReportId and FolderId = @FolderId";
		}

		/// <summary>
		/// Delegates to the shared helper with the prefixed Folder table and FolderId as the id
		/// column.
		/// </summary>
		public string CollectFolderGarbageSql()
		{
			return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql($"{_tablePrefix}Folder", "FolderId");
		}

		public string GetGroupsSql(IEnumerable<string> groupIdParameters)
		{
			return
				"select GroupId, ReportGroupType, KeyHash, [Key], Name, Color, SkipColor, Icon16, Icon32, FolderId, GroupType, SourceId, " +
				$"CurrentChangeSequence, CurrentChangeRandomValue, Other from {_tablePrefix}Group " +
				$"where ReportId = @ReportId and GroupId in ({string.Join(",", groupIdParameters.Select(p => "@" + p))})";
		}

		public string UpdateGroupSql()
		{
			return
				$"update {_tablePrefix}Group set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, " +
				"Name = @Name, Color = @Color, SkipColor = @SkipColor, Icon16 = @Icon16, Icon32 = @Icon32, FolderId = @FolderId, GroupType = @GroupType, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence,CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
				"where ReportId = @ReportId and GroupId = @GroupId";
		}

		public string DeleteGroupSql()
		{
			return $"delete from {_tablePrefix}Group where ReportId = @ReportId and GroupId = @GroupId";
		}

		public string CollectGroupGarbageSql()
		{
			return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql($"{_tablePrefix}Group", "GroupId");
		}

		public string GetGroupListsSql(IEnumerable<string> groupListIdParameters)
		{
			return
				"select GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other " +
				$"from {_tablePrefix}GroupList " +
				$"where ReportId = @ReportId and GroupListId in ({string.Join(",", groupListIdParameters.Select(p => "@" + p))})";
		}

		public string GetGroupListItemsSql(IEnumerable<string> groupListIdParameters)
		{
			return
				$"select GroupListId, GroupId, DisplayOrder from {_tablePrefix}GroupListItem " +
				$"where ReportId = @ReportId and GroupListId in ({string.Join(",", groupListIdParameters.Select(p => "@" + p))})";
		}

		/// <summary>
		/// Returns whole lists, not just matching rows. The subquery finds every list holding any
		/// given group, and the outer query returns all items of those lists. For example, if list
		/// L holds groups A and B and only A is passed, rows for both A and B in L come back.
		/// </summary>
		public string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters)
		{
			return
				"select GroupListId, GroupId, DisplayOrder " +
				$"from {_tablePrefix}GroupListItem where ReportId = @ReportId and GroupListId in (" +
				$"select GroupListId from {_tablePrefix}GroupListItem where ReportId = @ReportId and " +
				$"GroupId in ({string.Join(",", groupIdParameters.Select(p => "@" + p))}))";
		}

		public string CreateGroupListSql()
		{
			return
				$"insert into {_tablePrefix}GroupList(ReportId, GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, SourceId, " +
				"CurrentChangeSequence,CurrentChangeRandomValue, Other) values (@ReportId, @GroupListId, @ReportGroupType, @KeyHash, @Key, @Name, @Color, @SourceId, @CurrentChangeSequence,@CurrentChangeRandomValue, @Other)";
		}

		public string UpdateGroupListSql()
		{
			return
				$"update {_tablePrefix}GroupList set ReportGrouptype = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, " +
				"Name = @Name, Color = @Color, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue= @CurrentChangeRandomValue, Other = @Other " +
				"where ReportId = @ReportId and GroupListId = @GroupListId";
		}

		public string DeleteGroupListSql()
		{
			return $"delete from {_tablePrefix}GroupList where ReportId = @ReportId and GroupListId = @GroupListId";
		}

		/// <summary>
		/// The item key is the pair of GroupListId and GroupId, with DisplayOrder carrying the
		/// position within the list.
		/// </summary>
		public string CreateGroupListItemSql()
		{
			return $"insert into {_tablePrefix}GroupListItem(ReportId, GroupListId, GroupId, DisplayOrder) " +
				"values (@ReportId, @GroupListId, @GroupId, @DisplayOrder)";
		}

		/// <summary>
		/// Removes every item of one list at once. Besides the insert above, this is the only
		/// item-level write here, so a list's membership is changed by deleting and re-inserting
		/// its items.
		/// </summary>
		public string DeleteGroupListItemsSql()
		{
			return $"delete from {_tablePrefix}GroupListItem where ReportId = @ReportId and GroupListId = @GroupListId";
		}

		public string CollectGroupListGarbageSql()
		{
			return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql($"{_tablePrefix}GroupList", "GroupListId");
		}

		/// <summary>
		/// Uses GroupListId as the id column, because item rows carry no id of their own in these
		/// statements.
		/// </summary>
		public string CollectGroupListItemGarbageSql()
		{
			return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql($"{_tablePrefix}GroupListItem", "GroupListId");
		}
	}
}
