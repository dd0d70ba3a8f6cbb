/*
 * Tracks one transaction: its id, an Executed string that starts empty rather than null, its last
 * activity time and its IDbTransaction.
 */
using System;
using System.Data;

namespace TalroLia.Entity.Api
{
    public class TransInfo
    {
        public TransInfo()
        {
            this.Executed = string.Empty;
        }
        public int Id { get; set; }
        public string Executed { get; set; }
        public DateTimeOffset LastActivity { get; set; }

        public IDbTransaction Trans { get; set; }
    }
}
