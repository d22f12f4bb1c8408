/*
 * Queries and inspects an XML event stream: a root element whose Event children carry name, id,
 * status, prev and next attributes. The first Event is treated as the root of the stream, and its
 * next attribute lists thread IDs separated by '|'. An event belongs to a thread when its dotted
 * id is that thread's ID or starts with it and a dot. Most queries are XPath templates filled in
 * with string.Format and run against EventStream. An event counts as done when its status is completed, aborted or
 * canceled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    public class EventStreamProcess
    {
        public const string SelectEvents = "./Event[@id='{0}']";

        /// <summary>
        /// Each template takes the event name as {0} and the id as {1}, which go inside
        /// single-quoted XPath literals.
        /// </summary>
        public const string SelectEventInit = "./Event[@name='{0}' and @id='{1}' and @status='init']";
        public const string SelectEventInprocess = "./Event[@name='{0}' and @id='{1}' and @status='inprocess']";
        public const string SelectEventInitOrInprocess = "./Event[@name='{0}' and @id='{1}' and (@status='init' or @status='inprocess')]";


        private XElement _eventStream;

        public XElement EventStream
        {
            get
            {
                return _eventStream;
            }
            set
            {
                _eventStream = value;
            }
        }
        public EventStreamProcess(XElement eventStream)
        {
            EventStream = eventStream;
        }
        public EventStreamProcess(string filepath)
        {
            EventStream = XElement.Load(filepath);
        }
        /// <summary>
        /// Starts an empty stream: a Process element with the four attributes and no Event
        /// children. IsDone() and AllThreads throw on it until a root Event is added.
        /// </summary>
        public static EventStreamProcess Create(string name, string id, string scope = "", string description = "")
        {
            return new EventStreamProcess(new XElement("Process",
                new XAttribute("name", name),
                new XAttribute("id", id),
                new XAttribute("scope", scope),
                new XAttribute("description", description)
                ));
        }





        /// <summary>
        /// Returns the first match, or null when nothing matches.
        /// </summary>
        public XElement Select(string expression, params object[] args)
        {
            return EventStream.XPathSelectElement(string.Format(expression, args));
        }
        /// <summary>
        /// Works like Select but throws when nothing matches. The message shows the filled-in
        /// expression because the args are applied to the joined string.
        /// </summary>
        public XElement MustSelect(string expression, params object[] args)
        {
            XElement element = EventStream.XPathSelectElement(string.Format(expression, args));
            if (element == null) throw new NullReferenceException(string.Format("No match " + expression, args));
            return element;
        }
        /// <summary>
        /// Here a root is an element with a missing or empty prev, whereas IsDone() and AllThreads
        /// require the first Event to have no prev attribute at all.
        /// </summary>
        public bool IsRoot(XElement element)
        {
            return element != null && (element.Attribute("prev") == null || string.IsNullOrEmpty(element.Attribute("prev").Value));
        }

        /// <summary>
        /// Throws ArgumentNullException, through IsDone(XElement), when the expression matches
        /// nothing.
        /// </summary>
        public bool IsDone(string expression, params object[] args)
        {
            return IsDone(EventStream.XPathSelectElement(string.Format(expression, args)));
        }

        /// <summary>
        /// Returns true only when no event in any listed thread is still init or inprocess. An
        /// empty list returns true.
        /// </summary>
        public bool IsDone(List<string> ids)
        {
            foreach (var id in ids)
            {
                var element = EventStream.XPathSelectElement(string.Format("./Event[(@id='{0}' or starts-with(@id,'{0}.')) and (@status='init' or @status='inprocess')]", id));
                if (element != null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The status attribute must exist and be non-empty. Any value other than the three final
        /// ones, such as init or inprocess, returns false.
        /// </summary>
        public bool IsDone(XElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (element.Attribute("status") == null) throw new ArgumentException("Missing 'status' attribute");
            if (string.IsNullOrEmpty(element.Attribute("status").Value)) throw new ArgumentException("Attribute 'status' is null or empty");
            return element.Attribute("status").Value == "completed" || element.Attribute("status").Value == "aborted" || element.Attribute("status").Value == "canceled";
        }

        /// <summary>
        /// Judges the whole stream by the first Event alone, so other events that are still running
        /// don't change the result.
        /// </summary>
        public bool IsDone()
        {
            var element = EventStream.Elements("Event").ElementAt(0);
            if (element.Attribute("prev") != null) throw new ArgumentException("Internal error: The root event must not have attribute 'prev'");
            return element.Attribute("status").Value == "completed" || element.Attribute("status").Value == "aborted" || element.Attribute("status").Value == "canceled";

        }

        /// <summary>
        /// The thread ID is the id up to the first dot; for example, "3.1.2" gives "3", and an id
        /// with no dot is returned whole.
        /// </summary>
        public string ThreadId(XElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (element.Attribute("id") == null) throw new ArgumentException("Missing 'id' attribute");
            if (string.IsNullOrEmpty(element.Attribute("id").Value)) throw new ArgumentException("Attribute 'id' is null or empty");

            return element.Attribute("id").Value.Split(".".ToCharArray()).First();
        }

        /// <summary>
        /// Returns true when no event in the element's thread is still init or inprocess.
        /// </summary>
        public bool IsThreadDone(XElement element)
        {
            string id = ThreadId(element);

            return EventStream.XPathSelectElement(string.Format("./Event[(@id='{0}' or starts-with(@id,'{0}.')) and (@status='init' or @status='inprocess')]", id)) == null;
        }

        /// <summary>
        /// Reads the thread IDs from the root's next attribute and trims each one; for example, "1
        /// | 2" yields "1" and "2". A missing next attribute throws NullReferenceException.
        /// </summary>
        public List<string> AllThreads
        {
            get
            {
                var element = EventStream.Elements("Event").ElementAt(0);
                if (element.Attribute("prev") != null) throw new ArgumentException("Internal error: The root event must not have attribute 'prev'");
                return element.Attribute("next").Value.Split("|".ToCharArray()).Select(s => s.Trim()).ToList();
            }
        }

        /// <summary>
        /// Returns the status of the first Event, which is taken as the status of the whole stream.
        /// </summary>
        public string GetStreamStatus()
        {
            return EventStream.Elements("Event").ElementAt(0).Attribute("status").Value;
        }
        /// <summary>
        /// Returns, in document order, the statuses of every event whose id starts with the given
        /// prefix.
        /// </summary>
        public List<string> GetStreamStatus(string id)
        {
            return EventStream.Elements("Event").Where(e => e.Attribute("id").Value.StartsWith(id)).Select(e => e.Attribute("status").Value).ToList();
        }

        /// <summary>
        /// Works like the string overload for the events of the element's thread: the thread ID
        /// taken from the element's id, and the ids under it after a dot.
        /// </summary>
        public List<string> GetStreamStatus(XElement element)
        {
            var threadId = ThreadId(element);
            return EventStream.Elements("Event").Where(e => e.Attribute("id").Value == threadId || e.Attribute("id").Value.StartsWith(threadId + ".")).Select(e => e.Attribute("status").Value).ToList();
        }
    }
}
