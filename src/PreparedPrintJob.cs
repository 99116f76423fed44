/*
 * Holds the changing state of one print job on its way to the printer. Notify passes the job to
 * the Changed callback whenever something is updated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ZenteVel
{
    public sealed class PreparedPrintJob
    {
        public Job Source { get; set; }
        public string PdfPath { get; set; }
        public int PdfFaces { get; set; }
        public int SentCopies { get; set; }
        public bool Uncertain { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
        public string Phase { get; set; }
        public bool Prepared { get; set; }
        public bool ManuallyConfirmed { get; set; }
        public SizeF PageSize { get; set; }
        public Action<PreparedPrintJob> Changed;

        public PreparedPrintJob() { State = "جاهز للإرسال"; Error = string.Empty; Phase = "pending"; }

        public void Notify()
        {
            if (Changed != null) Changed(this);
        }

        /// <summary>
        /// The ticket list is guarded by a lock on itself. AddTicket notifies after releasing the
        /// lock, and TicketSnapshot returns a copy that stays readable while more tickets are
        /// added.
        /// </summary>
        private readonly List<PrintTicket> tickets = new List<PrintTicket>();
        public void AddTicket(PrintTicket ticket)
        {
            lock (tickets) tickets.Add(ticket);
            Notify();
        }

        public List<PrintTicket> TicketSnapshot()
        {
            lock (tickets) return new List<PrintTicket>(tickets);
        }
    }
}
