 /*
  * Matches MQTT replies to the requests waiting for them. A caller registers a StatusModel with
  * addRequest, the MQTT message handler calls insertData, which fills status and sets isreturn on
  * each registered model with the same node and topic, and the caller ends with removeRequest. For
  * v1/n/rs/ topics removed requests are kept in activeRequets, so a reply arriving after removal
  * is still recorded and handed to a later addRequest with the same key; RemoveactiveRequet drops
  * entries older than 10 seconds. The list and dictionary are only touched while holding the
  * shared instance's lock.
  */
 using Angel.IOT3.Common.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace middleware.galtavex.com
{
    public class QueueManager
    {
        private static QueueManager manager;

        private List<StatusModel> requestLocks = new List<StatusModel>();

        /// <summary>
        /// Keyed by requestid, subtopic and nodeUnique joined with spaces, for example 7
        /// v1/n/rs/N42 N42.
        /// </summary>
        private Dictionary<string, StatusModel> activeRequets = new Dictionary<string, StatusModel>();

        public QueueManager() {
            LogTxt.Write("----------new QueueManager");
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static QueueManager getInstance() {
            if (manager == null)
            {
                manager = new QueueManager();
            }
            return manager;
        }
        public void RemoveactiveRequet()
        {
            // Each call starts a new thread; the sweep holds the same instance lock as the
            // synchronized methods, and ToList takes a snapshot so entries can be removed while
            // looping. An entry stamped at time t is removed by the first sweep after t plus 10
            // seconds.
            new System.Threading.Thread(() =>
            {
                lock (this)
                foreach (KeyValuePair<string,StatusModel> kvp in activeRequets.ToList() ){
                    if(kvp.Value.datetime.AddSeconds(10)< DateTime.Now ){
                        activeRequets.Remove(kvp.Key);
                    }
                }
            }).Start();
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void addRequest(StatusModel sm) {
            requestLocks.Add(sm);
            if (sm.subtopic.StartsWith("v1/n/rs/"))
            {
                // If a reply for this key was recorded after an earlier removeRequest, its status
                // is copied into the new request at once, so the caller sees it as already
                // answered.
                string requestUnique= sm.requestid+" " +sm.subtopic+" "+ sm.nodeUnique;
                if (activeRequets.ContainsKey(requestUnique))
                {
                    StatusModel statusmodel;
                    activeRequets.TryGetValue(requestUnique, out statusmodel);
                    if (statusmodel != null && statusmodel.isreturn == true)
                    {
                          sm.status = statusmodel.status;
                          sm.isreturn = true;
                    }
                }
                LogTxt.Write("----------addRequest " + sm.subtopic + " "+ requestLocks.Count); 
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void removeRequest(StatusModel sm)
        {
            // Contains and Remove use StatusModel's equality; a model that was never added is
            // ignored.
            if (requestLocks.Contains(sm))
            {
                requestLocks.Remove(sm);
                if (sm.subtopic.StartsWith("v1/n/rs/"))
                {
                    // A new model with the current time, whose status is not copied from sm,
                    // replaces any entry under the same key, so the 10-second window restarts and
                    // any reply stored under that key is discarded.
                    StatusModel statusm = new StatusModel();
                    statusm.datetime = DateTime.Now;
                    statusm.nodeUnique = sm.nodeUnique;
                    statusm.requestid = sm.requestid;
                    statusm.subtopic = sm.subtopic;
                    string requestUnique = statusm.requestid+" "+statusm.subtopic + " " + statusm.nodeUnique;
                    if (activeRequets.ContainsKey(requestUnique))
                    {
                        StatusModel statusmodel;
                        activeRequets.TryGetValue(requestUnique, out statusmodel);
                        if (statusmodel != null)
                        {
                            activeRequets.Remove(requestUnique);
                            activeRequets.Add(requestUnique, statusm);
                        }
                        else
                        {
                            activeRequets.Add(requestUnique, statusm);
                        }
                    }
                    else
                    {
                        activeRequets.Add(requestUnique, statusm);
                    }
                    LogTxt.Write("----------addRequest " + sm.subtopic + " " + requestLocks.Count); 
                }
            }
        }
        /// <summary>
        /// 添加返回数据
        /// </summary>
        /// <param name="node"></param>
        /// <param name="mqStr"></param>
        /// <param name="topic"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void insertData(string node,string mqStr ,string topic)
        {
            LogTxt.Write("----------1111111insertsata"); 
            // Every registered match is updated, so two waiting requests on the same node and
            // topic both get the same reply; a reply with no match is not kept in this list.
            int reqsize = requestLocks.Count;
            LogTxt.Write("----------reqsize" + reqsize); 
            for (int i = 0; i < reqsize; i++)
            {
                StatusModel s = requestLocks[i];
                LogTxt.Write("----------3insertData"); 
                if (node.Equals(s.nodeUnique) && topic.Equals(s.subtopic))
                {
                    s.status = mqStr;
                    LogTxt.Write("----------4insertData"); 
                    s.isreturn = true;
                }
            }
            // Command results are also written into the kept entries, so a reply that arrives
            // after removeRequest can still be picked up by addRequest.
            if (topic.StartsWith("v1/n/rs/"))
            {
                foreach (KeyValuePair<string, StatusModel> kvp in activeRequets)
                {
                    if (node.Equals(kvp.Value.nodeUnique) && topic.Equals(kvp.Value.subtopic))
                    {
                        kvp.Value.status = mqStr;
                        LogTxt.Write("----------5insertData");
                        kvp.Value.isreturn = true;
                    }
                }
            }
        }
    }
}
