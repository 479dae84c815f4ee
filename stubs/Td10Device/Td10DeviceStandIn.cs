// Stand-in for the TD10 time clock (the device is not to be had): an HTTP server on 127.0.0.1 at /td10xml/ that takes
// the plug-in's TD10Request XML (HTTP method "TD10") and answers with TD10Response XML, read and written with the
// plug-in's own Dtos classes. Its clock, lock, employees and stamps live in memory and change only by the requests
// and by card punches made at the clock (Punch).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;

namespace Td10Device
{
    public sealed class Td10DeviceStandIn : IDisposable
    {
        /// <summary>Items in one listing page, small so that a few items already need two pages.</summary>
        public const int PageSize = 2;

        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private readonly SortedDictionary<int, Employee> employees = new SortedDictionary<int, Employee>();
        private readonly List<StampIndex> stamps = new List<StampIndex>();
        private TimeSpan clockOffset;
        private ulong lastUniqueId;
        private int employeeCursor;
        private int stampCursor;

        public Td10DeviceStandIn(int port)
        {
            Address = $"http://127.0.0.1:{port}/td10xml/";
            listener.Prefixes.Add(Address);
        }

        public string Address { get; }

        public DateTime Clock { get { lock (sync) return DateTime.Now + clockOffset; } }

        public bool Locked { get; private set; }

        public IReadOnlyList<Employee> Employees { get { lock (sync) return employees.Values.ToList(); } }

        public IReadOnlyList<StampIndex> Stamps { get { lock (sync) return stamps.ToList(); } }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// A card tap at the clock: the first tap of a known card opens a stamp IN, the next closes it as INOUT, or as
        /// INBREAK when the tap is a break. Refused for an unknown card and while the device is locked.
        /// </summary>
        public EnumErrorCodes Punch(int card, bool isBreak = false)
        {
            lock (sync)
            {
                if (Locked)
                    return EnumErrorCodes.DeviceLocked;
                if (!employees.TryGetValue(card, out var employee))
                    return EnumErrorCodes.EmployeeNotFound;
                var now = DateTime.Now + clockOffset;
                var open = stamps.FirstOrDefault(s => CardNumber(s.CardId) == card && s.State == EnumStampIndexState.IN);
                if (open == null)
                {
                    stamps.Add(new StampIndex { CardId = employee.CardId, State = EnumStampIndexState.IN, UniqueId = ++lastUniqueId, In = new InDateTime(now), Out = new OutDateTime(null) });
                }
                else
                {
                    open.State = isBreak ? EnumStampIndexState.INBREAK : EnumStampIndexState.INOUT;
                    open.Out = new OutDateTime(now);
                }
                return EnumErrorCodes.Success;
            }
        }

        private void OnContext(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // closed
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Td10Response reply;
            lock (sync)
                reply = Handle(body);
            var bytes = Encoding.UTF8.GetBytes(Serialize(reply));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private Td10Response Handle(string body)
        {
            var command = (string)XElement.Parse(body).Element("Command");
            switch (command)
            {
                case "GetDate":
                    var now = DateTime.Now + clockOffset;
                    return new Td10DateResponse
                    {
                        State = new State { Locked = Locked ? EnumLockedState.Locked : EnumLockedState.Unlocked, Stamps = stamps.Any() ? EnumStampsState.Available : EnumStampsState.Empty },
                        Date = new Date { Year = now.Year, Month = now.Month, Day = now.Day },
                        Time = new Time { Hour = now.Hour, Minute = now.Minute, Second = now.Second }
                    }.Answer(command);
                case "SetDate":
                    var setDate = Read<Td10SetDateRequest>(body);
                    clockOffset = new DateTime(setDate.Date.Year, setDate.Date.Month, setDate.Date.Day, setDate.Time.Hour, setDate.Time.Minute, setDate.Time.Second ?? 0) - DateTime.Now;
                    return new Td10Response().Answer(command);
                case "Lock":
                case "Unlock":
                    Locked = command == "Lock";
                    return new Td10Response().Answer(command);
                case "SetEmployee":
                    var employee = Read<Td10SetEmployeeRequest>(body).Employee;
                    employees[CardNumber(employee.CardId)] = employee;
                    return new Td10Response().Answer(command);
                case "DeleteEmployee":
                    return new Td10Response().Answer(command, employees.Remove(CardNumber(Read<Td10DeleteEmployeeRequest>(body).Employee.CardId)) ? EnumErrorCodes.Success : EnumErrorCodes.EmployeeNotFound);
                case "DeleteAllEmployee":
                    employees.Clear();
                    return new Td10Response().Answer(command);
                case "ReadAllEmployee":
                case "ReadNextEmployee":
                    if (command == "ReadAllEmployee")
                        employeeCursor = 0;
                    var employeePage = employees.Values.Skip(employeeCursor).Take(PageSize)
                        .Select((e, i) => new EmployeeIndex { No = employeeCursor + i, CardId = e.CardId, Name = e.Name, GroupId = e.GroupId, Admin = e.Admin, State = e.State, TextInfo = e.TextInfo, Locked = e.Locked })
                        .ToList();
                    employeeCursor += employeePage.Count;
                    return new Td10ReadEmployeeResponse
                    {
                        Amount = employeePage.Count,
                        More = employeeCursor < employees.Count ? EnumMoreState.DataAvailable : EnumMoreState.NoMoreData,
                        Employee = employeePage.Any() ? new EmployeeList { EmployeeIndex = employeePage } : null
                    }.Answer(command);
                case "GetActualPunches":
                case "GetNextActualPunches":
                    if (command == "GetActualPunches")
                        stampCursor = 0;
                    var stampPage = stamps.Skip(stampCursor).Take(PageSize).ToList();
                    for (var i = 0; i < stampPage.Count; i++)
                        stampPage[i].No = stampCursor + i;
                    stampCursor += stampPage.Count;
                    return new Td10ActualPunchesResponse
                    {
                        Amount = stampPage.Count,
                        More = stampCursor < stamps.Count ? EnumMoreState.DataAvailable : EnumMoreState.NoMoreData,
                        Stamps = stampPage.Any() ? new Stamps { StampIndex = stampPage } : null
                    }.Answer(command);
                case "AddPunch":
                    var stamp = Read<Td10AddPunchRequest>(body).Stamp;
                    if (stamp.UniqueId == 0)
                        stamp.UniqueId = ++lastUniqueId;
                    lastUniqueId = Math.Max(lastUniqueId, stamp.UniqueId);
                    var index = stamps.FindIndex(s => s.UniqueId == stamp.UniqueId);
                    if (index < 0)
                        stamps.Add(stamp);
                    else
                        stamps[index] = stamp;
                    return new Td10Response().Answer(command);
                case "DeletePunch":
                    var uniqueId = Read<Td10DeletePunchRequest>(body).UniqueId;
                    return new Td10Response().Answer(command, stamps.RemoveAll(s => s.UniqueId == uniqueId) > 0 ? EnumErrorCodes.Success : EnumErrorCodes.StampNotFound);
                case "DeleteAllPunches":
                    stamps.Clear();
                    return new Td10Response().Answer(command);
                default:
                    return new Td10Response().Answer(command, EnumErrorCodes.UnknownCommand);
            }
        }

        private static int CardNumber(string cardId)
        {
            return int.Parse(cardId);
        }

        private static T Read<T>(string body)
        {
            using (var reader = new StringReader(body))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        private static string Serialize(Td10Response reply)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            using (var writer = new StringWriter())
            {
                new XmlSerializer(reply.GetType()).Serialize(writer, reply, namespaces);
                return writer.ToString();
            }
        }
    }

    internal static class Td10ResponseExtensions
    {
        /// <summary>Fills the command word and the error code of a reply.</summary>
        public static T Answer<T>(this T reply, string command, EnumErrorCodes error = EnumErrorCodes.Success) where T : Td10Response
        {
            reply.Command = command;
            reply.Error = (int)error;
            return reply;
        }
    }
}
