/*
 * Appends events to an EventStreamProcess and keeps their prev and next links, then propagates
 * final statuses upward. Add appends an element, or an EventP converted with ToXml, with no
 * linking. AddAndLink appends the new event to the linked event's next list and sets the new
 * event's prev to that event. Update sets one attribute; when that attribute is a final status, it
 * climbs the prev links and marks each parent completed once all the parent's next threads are
 * done. Events must be linked before Update can climb from them.
 */
namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    using System;
    using System.Activities.Hosting;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.Schema;
    using System.Xml.XPath;

    public static class EventStreamProcessExtension
    {
        public static EventStreamProcess Add(this EventStreamProcess esp, XElement element)
        {
            esp.EventStream.Add(element);
            return esp;
        }

        public static EventStreamProcess Add(this EventStreamProcess esp, EventP eventObj)
        {
            esp.EventStream.Add(eventObj.ToXml());
            return esp;
        }

        public static EventStreamProcess AddAndLink(this EventStreamProcess esp, XElement element, string linkId)
        {
            // The event being linked to must already be in the stream. It is matched by exact id.
            XElement linkEvent = esp.EventStream.XPathSelectElement($"./Event[@id='{linkId}']");
            if (linkEvent == null) throw new NullReferenceException($"Event '{linkId}' doesn\'t exist in the EventStream");

            // The first child sets next, and later children are joined with " | ". For example,
            // linking 1.01 and then 1.02 to 1.0 gives next="1.01 | 1.02". AllThreads, Update and
            // IsDone split this value on '|' and trim each part.
            if (linkEvent.Attribute("next") == null || string.IsNullOrEmpty(linkEvent.Attribute("next").Value))
                linkEvent.SetAttributeValue("next", element.Attribute("id").Value);
            else
            {
                XAttribute eventList = linkEvent.Attribute("next");
                eventList.Value = eventList.Value + " | " + element.Attribute("id").Value;
            }

            // Update follows prev to climb from child to parent. IsRoot stops the climb at an
            // event with an empty or missing prev.
            element.SetAttributeValue("prev", linkId);

            linkEvent.SetAttributeValue("timestamp", DateTime.UtcNow.ToString());

            // The element is appended last, so it comes after its parent in document order.
            esp.EventStream.Add(element);

            return esp;
        }

        public static EventStreamProcess AddAndLink(this EventStreamProcess esp, EventP eventObj, string linkId)
        {
            return esp.AddAndLink(eventObj.ToXml(), linkId);
        }

        /// <summary>
        /// The ids come from linkId, and any id already on an element is overwritten. With linkId
        /// "1.0", the elements get "1.01", "1.02" and so on, and all of them are linked to "1.0".
        /// </summary>
        public static EventStreamProcess AddAndLink(this EventStreamProcess esp, IEnumerable<XElement> elements, string linkId)
        {
            int i = 1;
            foreach (XElement xElement in elements)
            {
                xElement.SetAttributeValue("id", linkId.Increment(i++));
                esp.AddAndLink(xElement, linkId);
            }
            return esp;
        }

        public static EventStreamProcess Update(this EventStreamProcess esp, XElement element, string name, string value)
        {
            if (element == null || element.Name.LocalName != "Event") throw new ArgumentException(nameof(element));
            element.SetAttributeValue(name, value);
            element.SetAttributeValue("timestamp", DateTime.UtcNow.ToString());

            // update Status
            var currEvent = element;

            // Only completed, aborted and canceled propagate. Any other value just sets the
            // attribute and the timestamp.
            if (name == "status" &&
                (value == "completed" || value == "aborted" ||
                 value == "canceled"))
            {
                while (!esp.IsRoot(currEvent))
                {
                    // from curr event find parent <Event id="prev" state="inprocess
                    Trace.WriteLine(string.Format("EventStream.UpdateStatus: {0}", currEvent.ToString()));
                    // The parent is found only while it is still inprocess. A parent that is
                    // already completed gives null, which ends the climb.
                    currEvent =
                        esp
                            .EventStream
                            .XPathSelectElement(string.Format("./Event[@id='{0}' and @status='inprocess']", currEvent.Attribute("prev").Value));
                    // break if no more parent exists <Event id="-" state="inprocess"
                    if (currEvent == null)
                    {
                        break;
                    }
                    // if has 1 or more children <Event id="-" next="1 | 2 | n"
                    var nexts =
                        currEvent.Attribute("next").Value.Split('|').Select(s => s.Trim()).ToList();
                    // A parent with a single next is completed without checking it. Otherwise
                    // every listed thread must have no init or inprocess event left. For example,
                    // with next "1.01 | 1.02", completing 1.01 while 1.02 is inprocess stops here
                    // and leaves the parent inprocess.
                    if (nexts.Count == 1 || esp.IsDone(nexts))
                    {
                        // The parent is always set to completed. An aborted or canceled trigger is
                        // kept only as msg="WithError".
                        if (element.Attribute("status") != null && element.Attribute("status").Value != "completed")
                            currEvent.SetAttributeValue("msg", "WithError");
                        currEvent.SetAttributeValue("status", "completed");
                        currEvent.SetAttributeValue("timestamp", DateTime.UtcNow.ToString());
                    }
                    else
                    {
                        break;
                    }
                }
                // until ROOT event ?
                if (esp.IsRoot(currEvent) && currEvent.Attribute("next") != null)
                {
                    // has 1 or more children <Event id="0.0.0" next="1.0.0 | 2.0.0 | 3.0.0" state="completed"
                    // then if isChildDone(next) set "completed"
                    // list elems of next attribute of currEvent
                    var nexts =
                        currEvent.Attribute("next").Value.Split('|').Select(s => s.Trim()).ToList();

                    if (nexts.Count == 1 || esp.IsDone(nexts))
                    {
                        if (element.Attribute("status") != null && element.Attribute("status").Value != "completed")
                            currEvent.SetAttributeValue("msg", "WithError");
                        currEvent.SetAttributeValue("status", "completed");
                        currEvent.SetAttributeValue("timestamp", DateTime.UtcNow.ToString());
                    }
                }
            }
            return esp;
        }

    }
}
