/*
 * Tests the SQLite-backed named sequence and the document database. Sequence values are read and
 * advanced inside one transaction on the document database. Note documents are stored through a
 * configuration that tells the database which properties hold id, key, index, owner and timestamp.
 */
using System.Data;
using System.Linq;
using System.Threading;
using Autofac;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;
using Xunit;

namespace ManicTimeTests
{
    public class SequenceAndDocumentTests
    {
        /// <summary>
        /// Document type for the tests. Id and Timestamp are filled from document metadata by the
        /// configured update callback.
        /// </summary>
        public class Note
        {
            public int Id { get; set; }
            public string Key { get; set; }
            public string Owner { get; set; }
            public string Text { get; set; }
            public long? Timestamp { get; set; }
        }

        [Fact]
        public void SequenceHandsOutConsecutiveValuesPerName()
        {
            using (var folder = new DataFolder())
            {
                var sequence = folder.Container.Resolve<SQLiteSequence>();
                var connectionString = folder.Container.Resolve<SQLiteDocumentDatabaseConnectionStringProvider>().ConnectionString;
                var database = folder.Container.Resolve<SQLiteDatabaseProvider>().GetDatabase(connectionString);
                using (var transaction = database.StartTransactionAsync(CancellationToken.None).Result)
                {
                    Assert.Null(sequence.GetCurrentValue(transaction, "A"));
                    // The third argument reserves a block of that many values, and the call
                    // returns the block's first value. Here that gives 1 (current 1), then 2 to 6
                    // (current 6), then 7 (current 7).
                    Assert.Equal(1, sequence.GetNextValue(transaction, "A", 1));
                    Assert.Equal(2, sequence.GetNextValue(transaction, "A", 5));
                    Assert.Equal(7, sequence.GetNextValue(transaction, "A", 1));
                    // Each name counts on its own, so B starts at 1 whatever A holds.
                    Assert.Equal(1, sequence.GetNextValue(transaction, "B", 1));
                    Assert.Equal(7, sequence.GetCurrentValue(transaction, "A"));

                    // Delete returns true only while the name exists. Deleting A leaves B
                    // untouched.
                    Assert.True(sequence.Delete(transaction, "A"));
                    Assert.False(sequence.Delete(transaction, "A"));
                    Assert.Null(sequence.GetCurrentValue(transaction, "A"));
                    Assert.Equal(1, sequence.GetCurrentValue(transaction, "B"));
                }
            }
        }

        [Fact]
        public void DocumentsAreCreatedQueriedUpdatedAndDeleted()
        {
            using (var folder = new DataFolder())
            {
                var documents = folder.Container.Resolve<DocumentDatabase>();
                // The update callback builds a fresh Note from the document and its metadata,
                // parsing the metadata's string id into the int Id.
                documents.Configure(new DocumentConfiguration<Note>()
                    .SetId(d => d.Id)
                    .SetKey(d => d.Key)
                    .SetIndex(d => d.Text)
                    .SetOwner(d => d.Owner)
                    .SetTimestamp(d => d.Timestamp)
                    .SetUpdateDocumentMetadata((d, dm) => new Note { Id = int.Parse(dm.Id), Key = d.Key, Owner = d.Owner, Text = d.Text, Timestamp = dm.Timestamp }));
                var none = CancellationToken.None;

                // On the empty database the two documents are given ids 1 and 2 in creation order.
                var first = documents.CreateAsync(new Note { Key = "k1", Owner = "anna", Text = "one" }, none).Result;
                var second = documents.CreateAsync(new Note { Key = "k2", Owner = "ben", Text = "two" }, none).Result;

                Assert.Equal(new[] { 1, 2 }, documents.GetAsync<Note>(DocumentQuery.All, none).Result.Select(d => d.Id).OrderBy(i => i));
                Assert.Equal("two", documents.GetAsync<Note>(DocumentQuery.All.WithIds("2"), none).Result.Single().Text);
                Assert.Equal(2, documents.GetAsync<Note>(new DocumentQuery { Keys = new[] { "k2" } }, none).Result.Single().Id);
                // Indexes match against the Text property, which is registered as the index.
                Assert.Equal(1, documents.GetAsync<Note>(new DocumentQuery { Indexes = new[] { "one" } }, none).Result.Single().Id);
                // The second owner in the list matches nothing, so only document 1 is found.
                Assert.Equal(1, documents.GetAsync<Note>(new DocumentQuery { Owners = new[] { "anna", "carl" } }, none).Result.Single().Id);
                Assert.Single(documents.GetAsync<Note>(new DocumentQuery { Timestamp = first.Timestamp, Ids = new[] { "1" } }, none).Result);

                first.Text = "one, changed";
                // Update returns a copy with a new timestamp, while first keeps the old one.
                var updated = documents.UpdateAsync(first, none).Result;
                Assert.NotEqual(first.Timestamp, updated.Timestamp);
                Assert.Equal("one, changed", documents.GetAsync<Note>(DocumentQuery.All.WithIds("1"), none).Result.Single().Text);
                // Updating first again carries its stale timestamp and is rejected with
                // DBConcurrencyException, which .Result wraps in AggregateException.
                Assert.IsType<DBConcurrencyException>(Assert.ThrowsAny<System.AggregateException>(() => documents.UpdateAsync(first, none).Result).InnerException);

                // Deleting id 1 leaves only the second document.
                documents.DeleteAsync<Note>(DocumentQuery.All.WithIds("1"), none).Wait();
                Assert.Equal(new[] { second.Id }, documents.GetAsync<Note>(DocumentQuery.All, none).Result.Select(d => d.Id));
            }
        }
    }
}
