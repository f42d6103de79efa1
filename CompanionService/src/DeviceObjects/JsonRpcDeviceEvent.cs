/*
 * Turns device events from the reader library into JSON-RPC events. Create accepts a device event
 * and, for reader events only, builds a ReaderEvent. That event is named Reader.TagRead or
 * Reader.StateChange according to its payload, and its Data is set to a wrapper object. The
 * wrappers keep the library payload and expose computed properties, so names, hex strings and text
 * are produced when the event is serialized. Their ShouldSerialize methods leave out fields with
 * nothing to report.
 */
using CompanionService.Common;

using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using VeldaNix.DrariLio.SmartReader;

namespace CompanionService.DeviceObjects
{
    public class JsonRpcDeviceEvent : JsonRpcEvent
    {
        /// <summary>
        /// Only reader events are converted; any other DirectDevice.DeviceEvent, or null, gives
        /// null, which callers have to handle.
        /// </summary>
        public static JsonRpcDeviceEvent Create(DirectDevice.DeviceEvent deviceEvent)
        {
            JsonRpcDeviceEvent jsonRpcDeviceEvent = null;

            if (deviceEvent is DirectDevice.ReaderEvent)
                jsonRpcDeviceEvent = new ReaderEvent((DirectDevice.ReaderEvent)deviceEvent);

            return jsonRpcDeviceEvent;
        }

        public JsonRpcDeviceEvent()
        {
        }

        class ReaderEvent : JsonRpcDeviceEvent
        {
            /// <summary>
            /// Common fields, filled in by the ReaderEvent constructor after the specific payload
            /// wrapper is built.
            /// </summary>
            internal abstract class ReaderEventData : JsonableObject
            {
                public string DeviceId;
                public uint Sequence;
            }

            internal class TagReadEventData : ReaderEventData
            {
                /// <summary>
                /// The properties read this wrapped object each time they are accessed, so the JSON
                /// reflects its contents at serialization time.
                /// </summary>
                TagEvent data; 

                public bool IsInsert
                {
                    get { return data.IsInsert; }
                }

                public bool IsRemove
                {
                    get { return data.IsRemove; }
                }

                public string Interface
                {
                    get { return SmartReaderData.TranslateInterface(data.Interface); }
                }

                public string Protocol
                {
                    get { return SmartReaderData.TranslateProtocol(data.Interface, data.Protocol); }
                }

                public int Template
                {
                    get { return data.Template; }
                }

                /// <summary>
                /// A template of 0 is left out of the JSON.
                /// </summary>
                public bool ShouldSerializeTemplate()
                {
                    return data.Template != 0;
                }

                public string TagId
                {
                    // The UID is sent as hex text built by BinConvert.ToHex.
                    get { return BinConvert.ToHex(data.Uid); }
                }

                public string TagData
                {
                    get
                    {
                        // Data flagged as text is decoded as UTF-8, and other data is hex-encoded.
                        // Null data gives "", but ShouldSerializeTagData then leaves the field out
                        // entirely.
                        if (data.Data != null)
                        {
                            if (data.DataIsText)
                                return StrUtils.ToStr_UTF8(data.Data);
                            else
                                return BinConvert.ToHex(data.Data);
                        }
                        else
                            return "";
                    }
                }

                public bool ShouldSerializeTagData()
                {
                    return data.Data != null;
                }

                public string TagDetails
                {
                    get
                    { 
                        // Same text-or-hex rule as TagData, applied to Details.
                        if (data.Details != null)
                        {
                            if (data.DetailsIsText)
                                return StrUtils.ToStr_UTF8(data.Details);
                            else
                                return BinConvert.ToHex(data.Details);
                        }
                        else
                            return "";
                    }
                }

                public bool ShouldSerializeTagDetails()
                {
                    return data.Details != null;
                }

                public TagReadEventData(DirectDevice.ReaderEvent.ReaderTagEventData data)
                {
                    this.data = data;
                }
            }

            internal class StateEventData : ReaderEventData
            {
                DirectDevice.ReaderEvent.ReaderStateEventData data;

                public string Status
                {
                    get
                    {
                        if (data.Active)
                            return "active";
                        else
                            return "inactive";
                    }
                }

                public string[] Interfaces
                {
                    get
                    {
                        // Each interface byte is translated to its name. Interfaces and Protocols
                        // are serialized only while the reader is active.
                        System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                        foreach (byte c in data.Interfaces)
                            names.Add(SmartReaderData.TranslateInterface(c));
                        return names.ToArray();
                    }
                }

                public bool ShouldSerializeInterfaces()
                {
                    return data.Active;
                }

                public string[] Protocols
                {
                    get
                    {
                        System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                        // Protocols are translated without an interface, unlike Protocol in tag
                        // events, which also passes the tag's interface.
                        foreach (ushort p in data.Protocols)
                            names.Add(SmartReaderData.TranslateProtocol(p));
                        return names.ToArray();
                    }
                }

                public bool ShouldSerializeProtocols()
                {
                    return data.Active;
                }

                public StateEventData(DirectDevice.ReaderEvent.ReaderStateEventData data)
                {
                    this.data = data;
                }
            }

            public ReaderEvent(DirectDevice.ReaderEvent deviceEvent)
            {
                // The payload type picks the Event name and the wrapper. A null or unrecognised
                // payload leaves Event unassigned here and Data null.
                ReaderEventData data = null;

                if (deviceEvent.Data != null)
                {
                    if (deviceEvent.Data is DirectDevice.ReaderEvent.ReaderTagEventData)
                    {
                        Event = "Reader.TagRead";
                        data = new TagReadEventData((DirectDevice.ReaderEvent.ReaderTagEventData)deviceEvent.Data);
                    }

                    else if (deviceEvent.Data is DirectDevice.ReaderEvent.ReaderStateEventData)
                    {
                        Event = "Reader.StateChange";
                        data = new StateEventData((DirectDevice.ReaderEvent.ReaderStateEventData)deviceEvent.Data);
                    }
                }

                // DeviceId and Sequence are copied from the outer event, so every payload wrapper
                // carries them.
                if (data != null)
                {
                    data.DeviceId = deviceEvent.DeviceId;
                    data.Sequence = deviceEvent.Sequence;
                }

                Data = data;
            }
        }
    }
}
