/*
 * Covers the XML event records and the event stream that numbers, links and completes them. Ids
 * are dotted numbers: the first part is the thread of the whole process, and each further part is
 * a level below. Events point both ways through "next" and "prev" attributes. Status changes climb
 * from a child to its parents. The shared Stream() fixture is three levels deep and is built with
 * both explicit and generated ids. The string Increment extension that produces those numbers is
 * tested at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WelvaLix.AzureLeaseBlob.ActivityLibrary;
using Xunit;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary.Tests
{
    public class EventPTests
    {
        [Fact]
        public void ToXmlThenFromXmlKeepsTheValuesAndWritesNoNullProperty()
        {
            var eventP = new EventP { Name = "job", Id = "1.01", Status = "init" };
            var element = eventP.ToXml();

            Assert.Equal("Event", element.Name.LocalName);
            // Topic is null and yields no attribute. The attributes come out as name, status, id,
            // whatever order the properties were set in.
            Assert.Equal(new[] { "name=\"job\"", "status=\"init\"", "id=\"1.01\"" }, element.Attributes().Select(a => a.ToString()));
            var back = element.FromXml();
            Assert.Equal(new[] { "job", "1.01", "init" }, new[] { back.Name, back.Id, back.Status });
            Assert.Null(back.Topic);
            // The full name is the name and id joined by a colon.
            Assert.Equal("job:1.01", eventP.FullName());
        }
    }

    public class EventStreamProcessTests
    {
        // Root 1.0 with the threads 1.01 (inprocess, with the child 1.01.01) and 1.02 (init).
        private static EventStreamProcess Stream()
        {
            var stream = EventStreamProcess.Create("process", "p1")
                .Add(new EventP { Name = "root", Id = "1.0", Status = "inprocess" })
                .AddAndLink(new[]
                {
                    new XElement("Event", new XAttribute("name", "a"), new XAttribute("status", "inprocess")),
                    new XElement("Event", new XAttribute("name", "b"), new XAttribute("status", "init"))
                }, "1.0");
            return stream.AddAndLink(new EventP { Name = "c", Id = "1.01.01", Status = "inprocess" }, "1.01");
        }

        private static XElement Event(EventStreamProcess stream, string id)
        {
            return stream.EventStream.Elements("Event").Single(e => e.Attribute("id").Value == id);
        }

        [Fact]
        public void AddAndLinkNumbersTheIdsAfterTheLinkAndLinksBothWays()
        {
            var stream = Stream();

            // Events are appended in the order they are added rather than placed under their link,
            // so 1.01.01 ends up last. The two generated ids come from counting up after the link
            // id 1.0.
            Assert.Equal(new[] { "1.0", "1.01", "1.02", "1.01.01" }, stream.EventStream.Elements("Event").Select(e => e.Attribute("id").Value));
            // A parent with several children lists their ids in "next", separated by " | ".
            Assert.Equal("1.01 | 1.02", Event(stream, "1.0").Attribute("next").Value);
            Assert.Equal("1.01.01", Event(stream, "1.01").Attribute("next").Value);
            Assert.Equal(new[] { null, "1.0", "1.0", "1.01" }, stream.EventStream.Elements("Event").Select(e => (string)e.Attribute("prev")));
            // Linking to the id 8, which no event has, fails with a NullReferenceException rather
            // than adding the event.
            Assert.Throws<NullReferenceException>(() => stream.AddAndLink(new XElement("Event", new XAttribute("id", "9")), "8"));
        }

        [Fact]
        public void QueriesSelectAndJudgeTheEventsAndThreads()
        {
            var stream = Stream();
            var root = Event(stream, "1.0");
            var child = Event(stream, "1.01.01");

            Assert.Same(Event(stream, "1.02"), stream.Select(EventStreamProcess.SelectEventInit, "b", "1.02"));
            // Event 1.02 exists, but its status is init, so a selector for inprocess events gives
            // null.
            Assert.Null(stream.Select(EventStreamProcess.SelectEventInprocess, "b", "1.02"));
            Assert.Same(child, stream.MustSelect(EventStreamProcess.SelectEventInitOrInprocess, "c", "1.01.01"));
            // MustSelect throws instead of returning null, and its message carries the query it
            // ran, including the name condition.
            Assert.Contains("@name='x'", Assert.Throws<NullReferenceException>(() => stream.MustSelect(EventStreamProcess.SelectEventInit, "x", "1")).Message);

            Assert.True(stream.IsRoot(root));
            Assert.False(stream.IsRoot(child));
            Assert.False(stream.IsDone(child));
            Assert.False(stream.IsDone(EventStreamProcess.SelectEventInit, "b", "1.02"));
            Assert.False(stream.IsDone(new List<string> { "1.01" }));
            // An empty list of threads has nothing left to run, so it counts as done.
            Assert.True(stream.IsDone(new List<string>()));
            Assert.False(stream.IsDone());
            Assert.Throws<ArgumentNullException>(() => stream.IsDone((XElement)null));
            Assert.Throws<ArgumentException>(() => stream.IsDone(new XElement("Event")));

            // The thread id is the first dotted part of an event's id.
            Assert.Equal("1", stream.ThreadId(child));
            Assert.False(stream.IsThreadDone(child));
            Assert.Equal(new[] { "1.01", "1.02" }, stream.AllThreads);
            Assert.Equal("inprocess", stream.GetStreamStatus());
            Assert.Equal(new[] { "inprocess", "inprocess" }, stream.GetStreamStatus("1.01"));
            // The child's thread is 1, so all four events of that thread are given, in document
            // order.
            Assert.Equal(new[] { "inprocess", "inprocess", "init", "inprocess" }, stream.GetStreamStatus(child));

            // Thread 30 still runs; thread 3 is done.
            var threads = EventStreamProcess.Create("process", "p2")
                .Add(new EventP { Name = "t", Id = "3.01", Status = "completed" })
                .Add(new EventP { Name = "u", Id = "30.01", Status = "inprocess" });
            Assert.True(threads.IsThreadDone(Event(threads, "3.01")));
            Assert.True(threads.IsDone(new List<string> { "3" }));
            // Thread 3 is matched on the whole first part, so event 30.01 and its inprocess status
            // are not counted in thread 3.
            Assert.Equal(new[] { "completed" }, threads.GetStreamStatus(Event(threads, "3.01")));
        }

        [Fact]
        public void UpdateCompletesEachParentWhoseChildrenAreAllDoneUpToTheRoot()
        {
            var stream = Stream();

            stream.Update(Event(stream, "1.01.01"), "status", "aborted");
            // 1.01's only child was aborted, so 1.01 is completed, with the msg WithError. The
            // root stays inprocess because 1.02 is still init.
            Assert.Equal("completed", Event(stream, "1.01").Attribute("status").Value);
            Assert.Equal("WithError", Event(stream, "1.01").Attribute("msg").Value);
            Assert.Equal("inprocess", stream.GetStreamStatus());

            stream.Update(Event(stream, "1.02"), "status", "completed");
            Assert.Equal("completed", stream.GetStreamStatus());
            // Completing 1.02 leaves every child of the root done, so the root becomes completed
            // as well. No msg is set on it, unlike 1.01, which had an aborted child.
            Assert.Null(Event(stream, "1.0").Attribute("msg"));
            Assert.True(stream.IsDone());
            // The Process element itself is not an event, and updating it is refused.
            Assert.Throws<ArgumentException>(() => stream.Update(stream.EventStream, "status", "completed"));

            var single = EventStreamProcess.Create("process", "p2").Add(new EventP { Name = "root", Id = "1.0", Status = "inprocess" });
            // Update returns the stream, so the call can be chained.
            Assert.Equal("completed", single.Update(Event(single, "1.0"), "status", "completed").GetStreamStatus());
        }

        [Fact]
        public void LoadsAStreamFromAFile()
        {
            var path = Path.GetTempFileName();
            Stream().EventStream.Save(path);
            // Building from a path reloads the saved document, and its threads are read back
            // unchanged.
            Assert.Equal(new[] { "1.01", "1.02" }, new EventStreamProcess(path).AllThreads);
            File.Delete(path);
        }
    }

    public class StringExtensionTests
    {
        [Fact]
        public void IncrementAddsToTheLastDottedPartTwoDigitsWide()
        {
            Assert.Equal("1.01", "1.0".Increment());
            // The step 2 is added to the last part: 10 becomes 12. A single-digit result is padded
            // to two digits, so 0 plus 1 gives 01.
            Assert.Equal("1.02.12", "1.02.10".Increment(2));
            // An empty string is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => "".Increment());
        }
    }
}
