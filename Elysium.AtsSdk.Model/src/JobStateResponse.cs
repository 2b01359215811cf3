/*
 * Reply to a job_state poll with one status entry per job; the raw status code and creation time
 * are private and read through derived properties.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    public class JobStateResponse : ResponseBase
    {
        public class JobStatus
        {
            [JsonProperty("id")]
            public int Id { get; set; }

            /// <summary>
            /// Private, yet still filled by Json.NET because of its JsonProperty attribute;
            /// IsFinished and IsSucceeded are its only readers.
            /// </summary>
            [JsonProperty("status")]
            private int Status { get; set; }

            [JsonProperty("created_at")]
            private string CreatedAtString { get; set; }

            [JsonProperty("input_filename")]
            public string InputFilename { get; set; }

            /// <summary>
            /// Parsed from the stored string on every read using the current culture, so a missing
            /// created_at makes the read throw.
            /// </summary>
            public DateTime CreatedAt
            {
                get
                {
                    return DateTime.Parse(CreatedAtString);
                }
            }

            /// <summary>
            /// Any code above 2 counts as finished: 3 is finished and succeeded, while 4 or higher
            /// is finished but not succeeded.
            /// </summary>
            internal bool IsFinished
            {
                get
                {
                    return Status > 2;
                }
            }

            public bool IsSucceeded
            {
                get
                {
                    return Status == 3;
                }
            }
        }

        [JsonProperty("jobs")]
        public List<JobStatus> JobStatuses { get; set; }
    }
}
