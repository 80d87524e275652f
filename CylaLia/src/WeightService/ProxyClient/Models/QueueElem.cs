/*
 * Pairs an identifier with an action type to form one request-queue entry.
 */
using System;

namespace CylaLia.WeightService.ProxyClient.Models
{
    public class QueueElem
    {
        string _id;
        public string ID { get { return _id; } set { _id = value; } }
        ActionType _type;
        public ActionType Type { get { return _type; } set { _type = value; } }
    }
}
