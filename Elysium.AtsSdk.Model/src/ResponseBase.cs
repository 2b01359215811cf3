/*
 * Result code and error list shared by every response, with success derived from the code; Error
 * holds a message and its locations.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// レスポンス基底モデル
    /// </summary>
    public class ResponseBase
    {
        [JsonProperty("result_code")]
        public string ResultCode { get; set; }

        /// <summary>
        /// True only for the exact string "0000"; a null or missing result_code counts as failure.
        /// </summary>
        public bool IsSucceeded
        {
            get
            {
                return ResultCode == "0000";
            }
        }

        /// <summary>
        /// Null when the server omits errors; CreateErrorMessage uses only the first entry.
        /// </summary>
        [JsonProperty("errors")]
        public List<Error> Errors { get; set; }
    }

    /// <summary>
    /// エラー情報
    /// </summary>
    public class Error
    {
        /// <summary>
        /// エラーメッセージ
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// 発生箇所一覧
        /// </summary>
        [JsonProperty("location")]
        public List<string> Location { get; set; }
    }
}
