/*
 * Runs the helper's expression-predicate overloads against seeded item rows. It covers lists with
 * an optional size and order, pages with totals, single-row reads, counts and existence checks,
 * updates, hard deletes and soft deletes. Tests that change rows do so inside one helper, dispose
 * it, and then check the table with ReadAll. The expected values assume each seeded row gets an Id
 * and a Qty equal to its position, so Seed("a", "b", "c") gives a with 1, b with 2 and c with 3.
 * The later tests pin how predicates become SQL: each operator, precedence, negation, null and
 * captured values.
 */
using System.Linq.Expressions;
using Xunit;

namespace VelraTro.DataAccess.Tests
{
    /// <summary>Reads, counts, updates and deletes by expression predicates.</summary>
    public class DommelMapperTests : DbTest
    {
        /// <summary>
        /// Orders by Id so that the array comparison does not depend on the order in which the
        /// database returns rows.
        /// </summary>
        private static int[] Ids(TestDbHelper db, Expression<Func<Item, bool>> predicate)
        {
            return db.GetList<Item, Item>(predicate, "Id").Select(i => i.Id).ToArray();
        }

        [Fact]
        public async Task ListPageOneRowAndCountByPredicate()
        {
            Seed("a", "b", "c", "d");
            using var db = NewHelper();

            // Qty > 2 keeps c (3) and d (4), and the descending order turns them into d, c.
            Assert.Equal(new[] { "d", "c" }, db.GetList<Item, Item>(i => i.Qty > 2, "Qty DESC").Select(i => i.Name));
            // The leading 1 caps the result at one row, and ItemName is the shape each row is read
            // into.
            Assert.Equal(new[] { "a" }, db.GetList<Item, ItemName>(1, i => i.Qty < 3, "Qty").Select(i => i.Name));
            // The cast picks the expression overload for a null predicate, and a null predicate
            // reads all four rows.
            Assert.Equal(4, (await db.GetListAsync<Item, Item>((Expression<Func<Item, bool>>)null)).Count());
            Assert.Equal(new[] { "b" }, (await db.GetListAsync<Item, Item>(1, i => i.Qty >= 2, "Qty")).Select(i => i.Name));

            // Page index 2 with page size 2 over four matches gives rows three and four; with an
            // empty order text they come back in seeded order.
            var page = db.GetPaged<Item, Item>(2, 2, i => i.Qty >= 1, "");
            // TotalCount counts every matching row, not just the rows on the page.
            Assert.Equal(4, page.TotalCount);
            Assert.Equal(new[] { "c", "d" }, page.Items.Select(i => i.Name));
            // Qty > 1 matches b, c and d, so the total is 3, while page one of size 2 in
            // descending order holds d, c.
            var asyncPage = await db.GetPagedAsync<Item, ItemName>(1, 2, i => i.Qty > 1, "Qty DESC");
            Assert.Equal(3, asyncPage.TotalCount);
            Assert.Equal(new[] { "d", "c" }, asyncPage.Items.Select(i => i.Name));

            Assert.Equal("d", db.Get<Item, Item>(i => i.Qty > 1, "Qty DESC").Name);
            Assert.Equal("b", (await db.GetAsync<Item, ItemName>(i => i.Name == "b")).Name);
            // A predicate that matches nothing gives null rather than throwing.
            Assert.Null(db.Get<Item, Item>(i => i.Name == "x"));

            Assert.Equal(2, db.Count<Item>(i => i.Qty <= 2));
            Assert.Equal(1, await db.CountAsync<Item>(i => i.Name == "c"));
            Assert.True(db.Exists<Item>(i => i.Name == "d"));
            Assert.False(await db.ExistsAsync<Item>(i => i.Qty > 4));
        }

        [Fact]
        public async Task UpdatesByEntityByObjectAndByPredicate()
        {
            Seed("a", "b", "c");
            using (var db = NewHelper())
            {
                var entity = db.Get<int, Item, Item>(1);
                entity.Name = "a2";
                // The user name is stamped into both Mby and ModifyBy, along with Mdt; the create
                // fields are left alone, as the check on rows[0].Cby shows.
                Assert.True(await db.UpdateAsync(entity, "mia"));
                // The first object holds the columns to set and the second holds the equality
                // conditions.
                Assert.True(db.Update<Item>(new { Qty = 20 }, new { Name = "b" }));
                Assert.True(db.Update<Item>(new { Name = "c2" }, i => i.Qty == 3));
                // This only matches because the previous update renamed the Qty 3 row to c2.
                Assert.True(await db.UpdateAsync<Item>(new { Qty = 30 }, new { Name = "c2" }));
                // False means no row changed.
                Assert.False(await db.UpdateAsync<Item>(new { Qty = 0 }, i => i.Name == "x"));
            }

            var rows = ReadAll();
            Assert.Equal(new[] { ("a2", 1), ("b", 20), ("c2", 30) }, rows.Select(i => (i.Name, i.Qty)));
            Assert.Equal(("mia", "mia"), (rows[0].Mby, rows[0].ModifyBy));
            Assert.NotNull(rows[0].Mdt);
            Assert.Null(rows[0].Cby);
        }

        [Fact]
        public async Task DeletesByEntityAndByPredicate()
        {
            Seed("a", "b", "c", "d");
            using (var db = NewHelper())
            {
                Assert.True(db.Delete(db.Get<int, Item, Item>(1)));
                Assert.True(await db.DeleteAsync(db.Get<int, Item, Item>(2)));
                Assert.True(db.Delete<Item>(i => i.Name == "c"));
                Assert.True(await db.DeleteAsync<Item>(i => i.Qty == 4));
                // Row d is already gone, so the second delete affects nothing and returns false.
                Assert.False(await db.DeleteAsync<Item>(i => i.Qty == 4));
            }

            Assert.Empty(ReadAll());
        }

        [Fact]
        public async Task SoftDeletesStampTheDeleteFields()
        {
            Seed("a", "b", "c");
            using (var db = NewHelper())
            {
                // A soft delete by key value keeps the row, sets IsDel and stamps Dby and Ddt, as
                // the checks below show.
                Assert.True(db.LogicDelete<Item>(1, "ann"));
                Assert.True(await db.LogicDeleteAsync(db.Get<int, Item, Item>(2), "ben"));
            }

            var rows = ReadAll();
            Assert.Equal(new[] { true, true, false }, rows.Select(i => i.IsDel));
            Assert.Equal(new[] { "ann", "ben", null }, rows.Select(i => i.Dby));
            Assert.Equal(new[] { true, true, false }, rows.Select(i => i.Ddt.HasValue));
        }

        [Fact]
        public void GetTableNameGivesTheTableAsTheSqlUsesIt()
        {
            using var db = NewHelper();

            // Both names come back in double quotes: Item maps to items and ItemName to its class
            // name.
            Assert.Equal("\"items\"", db.GetTableName<Item>());
            Assert.Equal("\"ItemName\"", db.GetTableName<ItemName>());
        }

        [Fact]
        public void EachComparisonOperator()
        {
            Seed("a", "b", "c");
            using var db = NewHelper();

            Assert.Equal(new[] { 2 }, Ids(db, i => i.Qty == 2));
            Assert.Equal(new[] { 1, 3 }, Ids(db, i => i.Qty != 2));
            Assert.Equal(new[] { 1 }, Ids(db, i => i.Qty < 2));
            Assert.Equal(new[] { 1, 2 }, Ids(db, i => i.Qty <= 2));
            Assert.Equal(new[] { 3 }, Ids(db, i => i.Qty > 2));
            Assert.Equal(new[] { 2, 3 }, Ids(db, i => i.Qty >= 2));
            // With the constant on the left, 2 < Qty still means Qty above 2, which matches row 3
            // only.
            Assert.Equal(new[] { 3 }, Ids(db, i => 2 < i.Qty));
        }

        [Fact]
        public void LogicalOperatorsKeepCSharpPrecedence()
        {
            Seed("a", "b", "c");
            using (var setup = NewHelper())
            {
                // Marks row 2 as deleted so that a bare bool member has a row to match.
                setup.Execute("UPDATE items SET IsDel = 1 WHERE Qty = 2");
            }
            using var db = NewHelper();

            // && binds tighter than ||, so this reads Qty == 1 || (Qty == 3 && Name == "c") and
            // matches rows 1 and 3.
            Assert.Equal(new[] { 1, 3 }, Ids(db, i => i.Qty == 1 || i.Qty == 3 && i.Name == "c"));
            Assert.Equal(new[] { 1 }, Ids(db, i => (i.Qty == 1 || i.Qty == 3) && i.Name == "a"));
            // Row 2 comes back even though it is marked deleted, so these predicate reads do not
            // filter on IsDel by themselves.
            Assert.Equal(new[] { 2 }, Ids(db, i => i.IsDel));
            Assert.Equal(new[] { 1, 3 }, Ids(db, i => !i.IsDel));
            Assert.Equal(new[] { 3 }, Ids(db, i => !(i.IsDel || i.Qty == 1)));
        }

        [Fact]
        public void NullComparisonsAndCapturedValues()
        {
            Seed("a", "b", "it's");
            using (var setup = NewHelper())
            {
                // Only row 1 gets a Cby, which leaves rows 2 and 3 null.
                setup.Execute("UPDATE items SET Cby = 'x' WHERE Qty = 1");
            }
            using var db = NewHelper();
            string nobody = null;
            var limit = 2;
            var sample = new Item { Name = "b" };

            // Comparing to null has to match null columns, which a plain equality would not do, so
            // rows 2 and 3 are expected.
            Assert.Equal(new[] { 2, 3 }, Ids(db, i => i.Cby == null));
            Assert.Equal(new[] { 1 }, Ids(db, i => i.Cby != null));
            // A captured variable that holds null is expected to match the same rows as the
            // literal null.
            Assert.Equal(new[] { 2, 3 }, Ids(db, i => i.Cby == nobody));
            Assert.Equal(new[] { 1 }, Ids(db, i => i.Qty < limit));
            // A member read from a captured object is evaluated to its value, b.
            Assert.Equal(new[] { 2 }, Ids(db, i => i.Name == sample.Name));
            Assert.Equal(new[] { 3 }, Ids(db, i => i.Name == "it's"));
            // The whole text is compared as one value, so no row is named like that and nothing
            // matches.
            Assert.Empty(Ids(db, i => i.Name == "a' OR '1'='1"));
        }

        [Fact]
        public void UpdateByObjectSetsOnlyItsColumnsOnTheMatchingRows()
        {
            Seed("a", "b", "b");
            using (var db = NewHelper())
            {
                // Both condition properties must hold, so only row 3 (b with Qty 3) is renamed;
                // row 2 (b with Qty 2) stays.
                db.Update<Item>(new { Name = "z" }, new { Name = "b", Qty = 3 });
            }

            var rows = ReadAll();
            Assert.Equal(new[] { ("a", 1), ("b", 2), ("z", 3) }, rows.Select(i => (i.Name, i.Qty)));
        }
    }
}
