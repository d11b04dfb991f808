/*
 * Holds a career's appointment queue plus the plain view shapes the board displays. Copy clones
 * each record through AppointmentRecord.Copy, so changing a status in the copy leaves the original
 * queue's records untouched.
 */
using System;
using System.Linq;
namespace Bars.Gameplay{
// The appointment queue kept with a career, and the views the board shows.
[Serializable] public sealed class CareerAppointmentState
{
    public string appointmentDigest;
    public long startedAtRevision;
    public string lastNotice = "";
    /// <summary>
    /// Starts empty rather than null, because Copy calls Select on it directly and would throw on
    /// null.
    /// </summary>
    public AppointmentRecord[] queue = Array.Empty<AppointmentRecord>();
    public CareerAppointmentState Copy() => new()
    {
        appointmentDigest = appointmentDigest, lastNotice = lastNotice,
        startedAtRevision = startedAtRevision,
        queue = queue.Select(a => a.Copy()).ToArray()
    };
}

public sealed class AppointmentSlotView { public string id, name, detail, note; }
public sealed class AppointmentKindView
{
    public string id, name, roomName, summary, meta, reason;
    public int approvalPercent;public bool visitation;
}
public sealed class CareerAppointmentView
{
    public bool visible, canAttend;
    public int day;
    public string summary, lastNotice,
        calledId, calledName, calledNotice;
    public AppointmentSlotView[] queue;
    public string[] recent;
    public AppointmentKindView[] kinds;
}
}
