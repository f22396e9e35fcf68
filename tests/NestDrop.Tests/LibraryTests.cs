using System.Collections.Generic;
using MilkDropUI;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        // The library sorts its files with this comparer: by folder first, then by file name,
        // case ignored, so files of one folder stay together in one category row.
        [Fact]
        public void LibraryFilesSortByFolderThenNameIgnoringCase()
        {
            var files = new List<string> { "b/a.milk", "A/z.milk", "a/B.milk", "b/C.milk", "a/a.milk" };
            files.Sort(new FilePathComparer());
            Assert.Equal(new[] { "a/a.milk", "a/B.milk", "A/z.milk", "b/a.milk", "b/C.milk" }, files);

            // a subfolder stays with its folder, before a sibling whose name only starts alike
            var nested = new List<string> { "Cat B/b.milk", "Cat/Sub/c.milk", "Cat/a.milk" };
            nested.Sort(new FilePathComparer());
            Assert.Equal(new[] { "Cat/a.milk", "Cat/Sub/c.milk", "Cat B/b.milk" }, nested);
        }
    }
}
