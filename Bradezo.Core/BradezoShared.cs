/*
 * Turns synced session JSON into display records and merges incoming session packets. Subagent
 * summaries and chat messages are read from a state object's "subagents" and "turns" rows. Status
 * text comes from login, connection, device and authorization flags checked in a fixed priority.
 * ConversationMerge builds that state from a full packet, or applies a delta onto the previous
 * merged state after checking its "_sync" revision, and reports bad input as RelayException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bradezo.Core
{
    public sealed record SubagentSummary(string Id, string Name, string Status, string Model)
    {
        /// <summary>
        /// Several aliases share one label; an empty status gets a pending-sync label, and any
        /// unknown value is shown as-is.
        /// </summary>
        public string StatusLabel => Status is "active" or "running" or "inProgress" ? "执行中" : Status == "completed" ? "已完成" : Status == "idle" ? "空闲" : Status is "failed" or "errored" ? "失败" : Status is "closed" or "shutdown" ? "已关闭" : string.IsNullOrEmpty(Status) ? "状态待同步" : Status;
        public string Detail => string.IsNullOrEmpty(Model) ? StatusLabel : StatusLabel + " · " + Model;
        /// <summary>
        /// Rows with an empty id are dropped, and duplicate ids keep only the first row, so rows a,
        /// a, b give two summaries in that order.
        /// </summary>
        public static IReadOnlyList<SubagentSummary> FromState(JsonObject state)
        {
            return JsonEx.Rows(state, "subagents").Where(x => JsonEx.Str(x, "id", "") != "")
            .GroupBy(x => JsonEx.Str(x, "id", "")).Select(x => x.First())
            .Select(x => new SubagentSummary(JsonEx.Str(x, "id", ""), JsonEx.Str(x, "name", "子智能体"), JsonEx.Str(x, "status", ""), JsonEx.Str(x, "model", ""))).ToArray();
        }
    }
    public static class WorkspaceStatus
    {
        /// <summary>
        /// The first failing check wins, so a signed-out user sees only the login prompt even when
        /// the device is offline. accessError is shown only once a PIN is configured.
        /// </summary>
        public static string Describe(bool authenticated, bool connected, Device? device, bool authorized, bool recovering, string accessError = "")
        {
            if (!authenticated) return "请先登录";
            if (!connected) return "服务器连接已断开，正在重连…";
            if (device == null) return "请选择电脑";
            if (!device.Online) return "电脑离线，等待重新上线";
            if (recovering && !authorized) return "正在恢复电脑授权…";
            if (!authorized)
            {
                if (!device.PinConfigured) return "请在这台电脑的本地连接器设置 PIN，已有绑定无需重绑";
                if (accessError != "") return "电脑授权未恢复：" + accessError;
                return device.Role == "view" ? "电脑待授权，请由有控制权限的账号解锁" : "电脑已锁定，请输入 PIN";
            }
            return device.Role == "view" ? "仅查看 · 已连接" : "已连接";
        }
    }
    public sealed record ChatQuestion(string Id, string Title, string[] Options, bool Answered);
    public sealed record ChatMessage(string Id, string Role, string Text, IReadOnlyList<string> ImageSources, string Title, IReadOnlyList<ChatQuestion> Questions)
    {
        public bool IsUser => Role == "user";
        public bool IsTool => Role == "tool";
        /// <summary>
        /// Items are flattened across turns in order, and subagent notifications are skipped. Ids
        /// join the turn id and item id, e.g. "t1:i2". userMessage maps to user, agentMessage to
        /// assistant, and every other type to tool. With includeQuestions false, each message gets
        /// an empty question list.
        /// </summary>
        public static IReadOnlyList<ChatMessage> FromState(JsonObject state, bool includeQuestions = true)
        {
            return JsonEx.Rows(state, "turns").SelectMany(turn => JsonEx.Rows(turn, "items")
                .Where(item => JsonEx.Str(item, "type", "") is not ("subagent_notification" or "subagentNotification"))
                .Select(item => new ChatMessage(JsonEx.Str(turn, "id", "") + ":" + JsonEx.Str(item, "id", ""), JsonEx.Str(item, "type", "") == "userMessage" ? "user" : JsonEx.Str(item, "type", "") == "agentMessage" ? "assistant" : "tool", JsonEx.Str(item, "text", ""), JsonEx.Strings(item, "images"), JsonEx.Str(item, "type", "") == "commandExecution" ? "运行命令" : JsonEx.Str(item, "type", "") == "fileChange" ? "文件变更" : JsonEx.Str(item, "type", "") == "reasoning" ? "思考过程" : "执行记录", includeQuestions ? JsonEx.Rows(item, "questions").Select(q => new ChatQuestion(JsonEx.Str(q, "id", ""), JsonEx.Str(q, "title", ""), JsonEx.Strings(q, "options"), JsonEx.Flag(q, "answered"))).ToArray() : Array.Empty<ChatQuestion>()))).ToArray();
        }
    }
    public sealed class RelayException : Exception
    {
        public RelayException(string message, string code = "") : base(message) { Code = code; }
        public string Code { get; }
    }
    public static class ConversationMerge
    {
        /// <summary>
        /// The packet's state is deep-cloned, so the result shares no nodes with the packet.
        /// </summary>
        public static JsonObject Apply(JsonObject packet, JsonObject? previous)
        {
            var merged = (JsonObject?)packet["state"]?.DeepClone() ?? throw new RelayException("会话数据无效");
            if (JsonEx.Str(packet, "type", "") == "stateDelta")
            {
                // A delta applies only on the exact revision it was built from, which is the one
                // stored in "_sync" by the last Apply; any mismatch forces a full resync.
                if (previous == null || JsonEx.Str(packet, "baseRevision", "") == "" || JsonEx.Str(previous["_sync"], "revision", "") != JsonEx.Str(packet, "baseRevision", "")) throw new RelayException("会话版本已变化，正在重新同步");
                var originals = JsonEx.Rows(previous, "turns").ToArray();
                // Duplicate ids would make ToDictionary throw.
                if (originals.Any(x => JsonEx.Str(x, "id", "") == "") || originals.Select(x => JsonEx.Str(x, "id", "")).Distinct().Count() != originals.Length) throw new RelayException("会话增量标识无效");
                var turns = originals.ToDictionary(x => JsonEx.Str(x, "id", ""), x => (JsonObject)x.DeepClone());
                // Removals run before upserts, so an id that is both removed and upserted ends up
                // with the new content.
                foreach (var removed in JsonEx.Strings(packet, "removedTurnIds")) turns.Remove(removed);
                var upserts = JsonEx.Rows(packet, "upsertTurns").ToArray();
                if (upserts.Select(x => JsonEx.Str(x, "id", "")).Distinct().Count() != upserts.Length) throw new RelayException("会话增量标识无效");
                foreach (var turn in upserts)
                {
                    if (JsonEx.Str(turn, "id", "") == "") throw new RelayException("会话增量标识无效");
                    turns[JsonEx.Str(turn, "id", "")] = (JsonObject)turn.DeepClone();
                }
                if (packet["turnOrder"] is not JsonArray) throw new RelayException("会话增量不完整");
                var order = JsonEx.Strings(packet, "turnOrder");
                // Example: previous t1, t2; remove t1; upsert t3; order [t2, t3] gives the old t2
                // and the new t3, while an order naming t1 throws.
                if (order.Distinct().Count() != order.Length || order.Any(x => !turns.ContainsKey(x))) throw new RelayException("会话增量不完整");
                merged["turns"] = new JsonArray(order.Select(x => (JsonNode)turns[x]).ToArray());
            }
            // Both full and delta packets store their sync here for the next delta, and a packet
            // with no sync leaves null.
            merged["_sync"] = packet["sync"]?.DeepClone();
            return merged;
        }
    }
}
