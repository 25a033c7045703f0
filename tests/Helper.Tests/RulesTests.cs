/*
 * Checks the rules the job tests rely on without starting a stand: the JSON parser and JObj
 * defaults, the Settings round trip, server address normalising and how Dialog treats duplicate
 * message ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Helper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Helper.Tests
{
    // Правила, на которых стоят задачи, без сервера.
    public class RulesTests
    {
        [Fact]
        public void JsonParsesValuesAndJObjGivesDefaults()
        {
            JObj j = new JObj((Dictionary<string, object>)Json.Parse(
                " {\"a\": {\"l\": [7, 2.5, \"x\\u0416\\n\\\"\\/\", true, null]}, \"n\": -3, \"s\": \"12\", \"o\": [{\"id\": 1}, 5]} "));
            List<object> l = (List<object>)j.Obj("a").D["l"];
            // Integer numbers come back as long and the others as double.
            Assert.Equal(7L, l[0]);
            Assert.Equal(2.5, l[1]);
            Assert.Equal("xЖ\n\"/", l[2]);
            Assert.Equal(true, l[3]);
            Assert.Null(l[4]);
            Assert.Equal(-3, j.Int("n"));
            // Int also converts a numeric string.
            Assert.Equal(12, j.Int("s"));
            // Bool gives true for a non-zero number such as -3.
            Assert.True(j.Bool("n"));
            // Only the object element of "o" is kept; the plain number 5 is dropped.
            Assert.Single(j.Arr("o"));
            Assert.Equal("", j.Str("missing"));
            Assert.Equal(0, j.Int("missing"));
            Assert.False(j.Bool("missing"));
            Assert.Empty(j.Arr("missing"));
            Assert.Empty(j.Obj("missing").D);
        }

        [Theory]
        [InlineData("{\"a\":}")]
        [InlineData("[1, 2")]
        [InlineData("\"abc")]
        [InlineData("\"\\u12\"")]
        [InlineData("{} x")]
        [InlineData("")]
        public void JsonRejectsMalformedInput(string text)
        {
            // Each malformed input throws FormatException, including text after a complete value
            // and empty input.
            Assert.Throws<FormatException>(delegate { Json.Parse(text); });
        }

        [Fact]
        public void SettingsRoundTrip()
        {
            // Reading Ui.ConfigDir runs Ui's static constructor first, so Settings writes under
            // this folder.
            string file = Path.Combine(Ui.ConfigDir, "Helper", "settings.ini");
            Settings s = new Settings { Server = "http://a.example/?x=1", Login = "owner", Password = "secret", W = 1000, Status = "away" };
            s.Save();
            // The password is not stored as plain text, yet Load gives it back.
            Assert.DoesNotContain("secret", File.ReadAllText(file));
            Settings r = Settings.Load();
            Assert.Equal("http://a.example/?x=1", r.Server);
            Assert.Equal("secret", r.Password);
            Assert.Equal(1000, r.W);
            Assert.Equal("away", r.Status);

            File.WriteAllText(file, File.ReadAllText(file).Replace("w=1000", "w=abc"));
            // A width that is not a number falls back to 860.
            Assert.Equal(860, Settings.Load().W);

            s.SavePassword = false;
            s.Save();
            Assert.Equal("", Settings.Load().Password);
        }

        [Fact]
        public void NormalizeServer()
        {
            Assert.Equal("http://chat.example", Api.NormalizeServer(" chat.example/ "));
            // Every trailing slash is dropped, and a given scheme is kept.
            Assert.Equal("https://chat.example", Api.NormalizeServer("https://chat.example//"));
            Assert.Equal("", Api.NormalizeServer(null));
        }

        [Fact]
        public void DialogRefusesKnownMessageId()
        {
            Dialog d = new Dialog();
            Assert.True(d.Add(new Msg { Id = 5, Text = "a" }));
            Assert.False(d.Add(new Msg { Id = 5, Text = "b" }));
            // The refused duplicate leaves the first message as Last.
            Assert.Equal("a", d.Last.Text);
        }
    }
}
