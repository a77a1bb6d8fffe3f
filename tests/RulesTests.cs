/*
 * The rules the jobs rest on: JSON as mod.json and save data are read and written, Works versions,
 * mod and content ids.
 */
using System;
using System.Collections.Generic;
using UnderRailWorks.Internal;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// Unit tests of the internal Json, WorksVersion and ModIds helpers. Unlike the other test
    /// classes in these files, they start no game and use no fixture.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void JsonReadsWhatItWritesAndNamesBadText()
        {
            var doc = (Dictionary<string, object>)Json.Parse("{\"Id\": \"a\\\"b\\u00e9\", \"list\": [1.5, true, null, {}], \"n\": -2e1}");
            Assert.Equal("a\"bé", doc["id"]);
            // Every JSON number comes back as a double (1.5 here, and -20.0 for -2e1 below), and
            // an empty object comes back as an empty dictionary.
            Assert.Equal(new List<object> { 1.5, true, null, new Dictionary<string, object>() }, doc["LIST"]);
            Assert.Equal(-20.0, doc["n"]);
            // Text written with the flag true, parsed again and written with false must equal the
            // direct false write, so both forms carry the same data.
            Assert.Equal(Json.Write(doc, false), Json.Write(Json.Parse(Json.Write(doc, true)), false));
            var bad = Assert.Throws<FormatException>(() => Json.Parse("{\"a\": 1,\n \"b\" 2}"));
            Assert.Contains("line 2", bad.Message);
        }

        [Fact]
        public void VersionsOrderPreReleasesFirst()
        {
            Assert.Null(WorksVersion.Parse("0.0.x"));
            // TooOld gives null when the running version meets the required one, here exactly.
            Assert.Null(WorksVersion.TooOld(WorksVersion.Parse("0.0.1"), WorksVersion.Parse("0.0.1")));
            // A "-dev" pre-release orders before its release, so 0.0.2-dev does not meet a 0.0.2
            // requirement.
            Assert.Equal("needs UnderRailWorks 0.0.2 or newer (this is 0.0.2-dev)", WorksVersion.TooOld(WorksVersion.Parse("0.0.2"), WorksVersion.Parse("0.0.2-dev")));
            // The "v" prefix is accepted and "junk" is skipped. "0.1" beats "0.1-rc" because a
            // pre-release orders first.
            Assert.Equal("0.1", WorksVersion.Newest(new[] { "v0.0.3", "0.1", "junk", "0.1-rc" }, WorksVersion.Parse("0.0.1")).Short());
            // Null when no listed version is newer than the current one.
            Assert.Null(WorksVersion.Newest(new[] { "0.0.1" }, WorksVersion.Parse("0.0.1")));
            Assert.True(ModIds.Compare(new Version(1, 2), "beta", new Version(1, 2), null) < 0);
            Assert.Equal("beta", ModIds.PreOf("1.2-beta"));
        }

        [Fact]
        public void IdsAreLettersDigitsDashAndUnderscore()
        {
            Assert.Null(ModIds.Refused("my-mod_2"));
            Assert.NotNull(ModIds.Refused("my mod"));
            // Letters, digits, dash and underscore alone are not enough: an id may not begin with
            // a dash.
            Assert.NotNull(ModIds.Refused("-mod"));
            Assert.Throws<ArgumentException>(() => ModIds.CheckContentId("item", "a.b"));
            // Qualified lowercases the mod id and joins it to the content id with a dot, which is
            // why a content id may not contain one (line above).
            Assert.Equal("mymod.knife", ModIds.Qualified("MyMod", "knife"));
        }
    }
}
