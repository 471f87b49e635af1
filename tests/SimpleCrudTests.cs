/*
 * Runs the helper's overloads that take conditions text with a parameter object, or a condition
 * object whose properties must all match. It covers lists, pages, key and condition reads, counts,
 * existence checks, inserts that stamp audit fields and return the new key, deletes, and raw
 * readers. Tag is an entity with a string key set by [Key] and the table tags, and its own test
 * creates that table. Seeded rows are expected to get an Id and a Qty equal to their position.
 */
using System.ComponentModel.DataAnnotations;
using VelraTro.Model;
using Xunit;

namespace VelraTro.DataAccess.Tests
{
    /// <summary>A string key named by [Key] and a table named by the DataAnnotations [Table].</summary>
    [System.ComponentModel.DataAnnotations.Schema.Table("tags")]
    public class Tag : IDataEntity
    {
        /// <summary>
        /// Marks Code as the key that Get&lt;string, Tag, Tag&gt; looks up and that InsertAsync
        /// returns.
        /// </summary>
        [Key]
        public string Code { get; set; }
        public string Label { get; set; }

        public void Clear()
        {
        }
    }

    /// <summary>Reads, counts, inserts and deletes by conditions text and condition objects.</summary>
    public class SimpleCrudTests : DbTest
    {
        [Fact]
        public async Task ListReadsByTextAndByObject()
        {
            Seed("a", "b", "c");
            using var db = NewHelper();

            // @Name in the conditions text is bound from the Name property of the parameter
            // object.
            Assert.Equal(new[] { "b" }, db.GetList<Item, Item>("Name = @Name", new { Name = "b" }).Select(i => i.Name));
            Assert.Equal(new[] { "c" }, db.GetList<Item, ItemName>(new { Qty = 3 }).Select(i => i.Name));
            // Arguments run size, order, conditions text, parameters: Qty > 1 matches b and c, and
            // descending order with size 2 gives c, b.
            Assert.Equal(new[] { "c", "b" }, db.GetList<Item, Item>(2, "Qty DESC", "Qty > @Min", new { Min = 1 }).Select(i => i.Name));
            Assert.Equal(new[] { "a" }, db.GetList<Item, Item>(1, "Name", new { IsDel = false }).Select(i => i.Name));
            Assert.Equal(3, (await db.GetListAsync<Item, Item>()).Count());
            Assert.Equal(new[] { "a" }, (await db.GetListAsync<Item, Item>(new { Name = "a" })).Select(i => i.Name));
            Assert.Equal(new[] { "c" }, (await db.GetListAsync<Item, Item>(1, "Qty DESC", "IsDel = 0")).Select(i => i.Name));
            Assert.Equal(new[] { "b" }, (await db.GetListAsync<Item, Item>(1, "Qty", new { Name = "b" })).Select(i => i.Name));
        }

        [Fact]
        public async Task PagedReadsGiveThePageAndTheTotal()
        {
            Seed("a", "b", "c");
            using var db = NewHelper();

            // Page index comes first and page size second: page 2 of size 2 over three matches
            // holds only c.
            var byText = db.GetPaged<Item, Item>(2, 2, "Qty > @Min", "Qty", new { Min = 0 });
            Assert.Equal((3, 2, 2), (byText.TotalCount, byText.PageSize, byText.PageIndex));
            Assert.Equal(new[] { "c" }, byText.Items.Select(i => i.Name));
            // The condition object comes before the order text here, while the text overload takes
            // the conditions text before the order.
            var byObject = await db.GetPagedAsync<Item, ItemName>(1, 2, new { IsDel = false }, "Qty DESC");
            Assert.Equal(new[] { "c", "b" }, byObject.Items.Select(i => i.Name));
            Assert.Equal(3, byObject.TotalCount);
            // Empty conditions and order read everything, and a page size of 5 over three rows
            // returns all three.
            Assert.Equal(3, (await db.GetPagedAsync<Item, Item>(1, 5, "", "")).Items.Count);
            var none = db.GetPaged<Item, Item>(1, 2, new { Name = "x" }, "Qty");
            Assert.Equal(0, none.TotalCount);
            // With no match the page holds an empty list and a total of 0.
            Assert.Empty(none.Items);
        }

        [Fact]
        public async Task OneRowReadsByKeyAndByConditionsWithOrder()
        {
            Seed("a", "b", "c");
            using var db = NewHelper();

            Assert.Equal("b", db.Get<int, Item, Item>(2).Name);
            Assert.Equal("c", (await db.GetAsync<int, Item, ItemName>(3)).Name);
            // A key with no row gives null.
            Assert.Null(db.Get<int, Item, Item>(9));
            // The order decides which matching row is returned: descending Qty picks c, ascending
            // picks a.
            Assert.Equal("c", db.Get<Item, Item>(new { IsDel = false }, "Qty DESC").Name);
            Assert.Equal("a", (await db.GetAsync<Item, Item>(new { IsDel = false }, "Qty")).Name);
            Assert.Null(await db.GetAsync<Item, Item>(new { Name = "x" }, "Qty"));
        }

        [Fact]
        public async Task CountAndExistsByTextAndObject()
        {
            Seed("a", "b", "b");
            using var db = NewHelper();

            Assert.Equal(2, db.Count<Item>("Name = @Name", new { Name = "b" }));
            Assert.Equal(1, db.Count<Item>(new { Name = "a" }));
            // Empty conditions text counts every row.
            Assert.Equal(3, await db.CountAsync<Item>(""));
            Assert.Equal(2, await db.CountAsync<Item>(new { Name = "b" }));
            Assert.True(db.Exists<Item>("Qty = 3"));
            Assert.False(db.Exists<Item>(new { Name = "x" }));
            Assert.True(await db.ExistsAsync<Item>("Name = @Name", new { Name = "a" }));
            // Row a has Qty 1, so requiring both properties matches nothing.
            Assert.False(await db.ExistsAsync<Item>(new { Name = "a", Qty = 2 }));
        }

        [Fact]
        public async Task InsertStampsTheAuditFieldsAndReturnsTheNewKey()
        {
            using (var db = NewHelper())
            {
                // TKey sets the type the new key is returned as: 1 as int, and then 2 as long.
                var first = await db.InsertAsync<int, Item>(new Item { Name = "a" }, "alice");
                var second = await db.InsertAsync<long, Item>(new Item { Name = "b" }, "alice");
                Assert.Equal((1, 2L), (first, second));
                // The null entry is skipped; only c and d are added, giving four rows in all.
                await db.InsertAsync<int, Item>(new[] { new Item { Name = "c" }, null, new Item { Name = "d" } }, "bob");
            }

            var rows = ReadAll();
            Assert.Equal(new[] { "a", "b", "c", "d" }, rows.Select(i => i.Name));
            Assert.Equal(new[] { "alice", "alice", "bob", "bob" }, rows.Select(i => i.Cby));
            Assert.All(rows, i => Assert.Equal((i.Cby, i.Cby, i.Cby), (i.Mby, i.CreateBy, i.ModifyBy)));
            Assert.All(rows, i => Assert.True(i.Cdt.HasValue && i.Mdt.HasValue && i.CreateTime.HasValue && i.ModifyTime.HasValue));
        }

        [Fact]
        public async Task InsertKeepsANonNumericKeyAsTheEntityHoldsIt()
        {
            using var db = NewHelper();
            // The Tag test creates its own tags table here, on the same helper, before inserting.
            db.Execute("CREATE TABLE tags (Code TEXT PRIMARY KEY, Label TEXT)");

            // A string key is returned as the entity held it, not as a number from the database.
            Assert.Equal("red", await db.InsertAsync<string, Tag>(new Tag { Code = "red", Label = "Red" }));
            Assert.Equal("Red", db.Get<string, Tag, Tag>("red").Label);
        }

        [Fact]
        public async Task InsertWithoutAUserLeavesCbyAndMbyAsTheyWere()
        {
            using (var db = NewHelper())
            {
                // With no user passed, the Cby and Mby already on the entity are kept, while Cdt
                // is still stamped.
                await db.InsertAsync<int, Item>(new Item { Name = "a", Cby = "kept", Mby = "kept too" });
            }

            var row = ReadAll().Single();
            Assert.Equal(("kept", "kept too"), (row.Cby, row.Mby));
            Assert.NotNull(row.Cdt);
        }

        [Fact]
        public async Task DeletesByKeyByObjectAndByText()
        {
            Seed("a", "b", "b", "c", "d", "e");
            using (var db = NewHelper())
            {
                Assert.True(db.Delete<Item>(1));
                // Both b rows (2 and 3) match the object and are deleted together.
                Assert.True(db.Delete<Item>(new { Name = "b" }));
                // No row has key 42, so the delete reports false.
                Assert.False(db.Delete<Item>(42));
                Assert.True(await db.DeleteAsync<Item>(4));
                // The object needs Name d and Qty 5, which is row 5.
                Assert.True(await db.DeleteAsync<Item>(new { Name = "d", Qty = 5 }));
                Assert.True(await db.DeleteAsync<Item>("Name = @Name", new { Name = "e" }));
                Assert.False(await db.DeleteAsync<Item>("Name = @Name", new { Name = "e" }));
            }

            Assert.Empty(ReadAll());
        }

        [Fact]
        public void AConditionObjectMatchesRowsThatHaveEveryProperty()
        {
            Seed("a", "a", "b");
            using var db = NewHelper();

            Assert.Equal(new[] { 2 }, db.GetList<Item, Item>(new { Name = "a", Qty = 2 }).Select(i => i.Id));
        }

        [Fact]
        public void SizeZeroReadsEveryRowAndSizeTwoTheFirstTwoInOrder()
        {
            Seed("a", "b", "c", "d");
            using var db = NewHelper();

            // Size 0 sets no limit, so all four rows come back.
            Assert.Equal(4, db.GetList<Item, Item>(0, "Qty", new { IsDel = false }).Count());
            Assert.Equal(new[] { "d", "c" }, db.GetList<Item, Item>(2, "Qty DESC", "").Select(i => i.Name));
        }

        [Fact]
        public async Task PageTwoOfFiveRowsHoldsRowsThreeAndFour()
        {
            Seed("a", "b", "c", "d", "e");
            using var db = NewHelper();

            // Page 2 of size 2 over five rows skips a and b and holds c and d.
            var page = await db.GetPagedAsync<Item, Item>(2, 2, "", "");
            Assert.Equal(new[] { "c", "d" }, page.Items.Select(i => i.Name));
            Assert.Equal(5, page.TotalCount);
        }

        [Fact]
        public async Task QueryDataSetReturnsAnOpenReader()
        {
            Seed("a", "b");
            using var db = NewHelper();

            // The reader starts before the first row, so Read must be called first; the using
            // block disposes it once the test is done.
            using (var reader = db.QueryDataSet("SELECT Name FROM items WHERE Qty = @Qty", new { Qty = 2 }))
            {
                Assert.True(reader.Read());
                Assert.Equal("b", reader.GetString(0));
            }
            using (var reader = await db.QueryDataSetAsync("SELECT COUNT(*) FROM items"))
            {
                Assert.True(reader.Read());
                // COUNT(*) comes back as a 64-bit integer, so it is read with GetInt64.
                Assert.Equal(2L, reader.GetInt64(0));
            }
        }
    }
}
