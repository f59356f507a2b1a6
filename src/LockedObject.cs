/*
 * Plain data entity that pairs an entity name and id with a session id and a date, and carries no
 * logic.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations.Schema;

namespace EFCore
{
    public class LockedObject : CustomEFObject
    {
        public string EntityName { get; set; }
        public long EntityId { get; set; }
        public long SessionId { get; set; }
        public DateTime Date { get; set; }
    }
}
