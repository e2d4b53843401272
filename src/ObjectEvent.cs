namespace System.SmProPub.Event
{
    /// <summary>
    /// Base of the events; a handler casts it to the event's own class.
    /// </summary>
    public class ObjectEvent : EventArgs
    {
    }
}
