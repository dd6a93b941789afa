/*
 * Turns server replies into typed objects, and shapes outgoing requests. AccountRequest copies a
 * Request into a serializable form. NativeResponse binds five reflected members of the game's "ln"
 * type on first use, in static fields shared by every reader. Root checks the reply's size and
 * that its top node is an "lk". Scalars then fills each public DTO field from the JSON key of the
 * same name, with strict integer and boolean parsing. ReadState also insists on exactly three task
 * objects, while a bad event only hides the event and never fails the whole state.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SolviRa
{
    /// <summary>
    /// A flat copy of the six request fields whose public names become the JSON keys when the
    /// driver serializes it into the "request" form field.
    /// </summary>
    [Serializable] internal sealed class AccountRequest
    {
        public string action;
        public string request_id;
        public string day;
        public int slot;
        public int revision;
        public int expected_price;

        /// <summary>
        /// A null r throws NullReferenceException on the first field read.
        /// </summary>
        internal AccountRequest(Request r)
        {
            action = r.action;
            request_id = r.request_id;
            day = r.day;
            slot = r.slot;
            revision = r.revision;
            expected_price = r.expected_price;
        }
    }

    // The game's own JSON parser, reached by reflection, read with a strict object, integer and boolean grammar.
    internal static class NativeResponse
    {
        /// <summary>
        /// Instance and Static together let the same flags find both the static Parse and the
        /// instance getters.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
        private static MethodInfo parse, member, index, value, count;
        private static bool eventWarned;

        private static void Init()
        {
            // Binding runs once; after the first lookup of parse, later calls return at once.
            if (parse != null) return;
            // With throwOnError true, a missing type throws TypeLoadException instead of returning
            // null.
            var type = Assembly.Load("Assembly-CSharp").GetType("ln", true);
            parse = type.GetMethod("Parse", Flags, null, new[] { typeof(string) }, null);
            member = type.GetMethod("get_Item", Flags, null, new[] { typeof(string) }, null);
            index = type.GetMethod("get_Item", Flags, null, new[] { typeof(int) }, null);
            value = type.GetMethod("get_Value", Flags);
            count = type.GetMethod("get_Count", Flags);
            // Any member not found stops all parsing with InvalidOperationException; the driver's
            // catch turns that into a "network" failure.
            if (parse == null || member == null || index == null || value == null || count == null)
                throw new InvalidOperationException("Native JSON binding unavailable");
        }

        internal static object Root(string text, int limit)
        {
            Init();
            // Empty text is refused here, as is text over the caller's bound: 4096 characters for
            // tickets and 32768 for states.
            if (string.IsNullOrEmpty(text) || text.Length > limit) throw new FormatException("JSON size");
            var root = parse.Invoke(null, new object[] { text });
            // A top-level array or scalar is refused; only an "lk" node counts as an object.
            if (root == null || root.GetType().Name != "lk") throw new FormatException("JSON object required");
            return root;
        }

        internal static object Child(object node, string key) { return member.Invoke(node, new object[] { key }); }
        internal static bool IsObject(object node) { return node != null && node.GetType().Name == "lk"; }
        internal static bool IsArray(object node) { return node != null && node.GetType().Name == "li"; }
        internal static int Count(object node) { return (int)count.Invoke(node, null); }
        internal static object At(object node, int i) { return index.Invoke(node, new object[] { i }); }
        /// <summary>
        /// Both a null node and a null value read as "".
        /// </summary>
        internal static string Value(object node) { return node == null ? "" : (string)value.Invoke(node, null) ?? ""; }

        /// <summary>
        /// An absent key and an empty value both give "", so callers cannot tell them apart.
        /// </summary>
        internal static string Text(object node, string key)
        {
            var child = Child(node, key);
            return child == null ? "" : (string)value.Invoke(child, null) ?? "";
        }

        /// <summary>
        /// Only the exact texts "true" and "false" pass; "True", "1" or a missing key throw.
        /// </summary>
        internal static bool Flag(object node, string key)
        {
            var text = Text(node, key);
            if (text == "true") return true;
            if (text == "false") return false;
            throw new FormatException("Invalid boolean " + key);
        }

        /// <summary>
        /// Field names must match JSON keys exactly, because each public field is looked up by its
        /// own name.
        /// </summary>
        private static void Scalars(object node, object dto)
        {
            foreach (var field in dto.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                // task lists and the event are read separately, the error text only on a refusal
                if (field.FieldType == typeof(TaskData[]) || field.FieldType == typeof(EventData) || field.Name == "error") continue;
                var text = Text(node, field.Name);
                if (field.FieldType == typeof(string))
                {
                    // One string over 1024 characters fails the whole read, not just that field.
                    if (text.Length > 1024) throw new FormatException("Text length");
                    field.SetValue(dto, text);
                }
                else if (field.FieldType == typeof(bool)) field.SetValue(dto, Flag(node, field.Name));
                else if (field.FieldType == typeof(int))
                {
                    int integer;
                    // With only a leading sign allowed, "-5" parses, but " 5", "5.0", "" and
                    // values beyond int range throw.
                    if (!int.TryParse(text, Fixed, CultureInfo.InvariantCulture, out integer))
                        throw new FormatException("Invalid integer " + field.Name);
                    field.SetValue(dto, integer);
                }
                else throw new FormatException("Unsupported field");
            }
        }

        private const NumberStyles Fixed = NumberStyles.AllowLeadingSign;

        /// <summary>
        /// The result flag is read first. True fills every scalar and leaves error unread. False
        /// reads only error, capped at 128 characters.
        /// </summary>
        internal static Ticket ReadTicket(string text)
        {
            var root = Root(text, 4096);
            var ticket = new Ticket { result = Flag(root, "result") };
            if (ticket.result) Scalars(root, ticket);
            else
            {
                ticket.error = Text(root, "error");
                if (ticket.error.Length > 128) throw new FormatException("Error length");
            }
            return ticket;
        }

        internal static State ReadState(string text)
        {
            var root = Root(text, 32768);
            var state = new State { result = Flag(root, "result") };
            if (!state.result)
            {
                state.error = Text(root, "error");
                if (state.error.Length > 128) throw new FormatException("Error length");
                return state;
            }
            Scalars(root, state);
            var tasks = Child(root, "tasks");
            // Exactly three tasks are required: a list of 2 or 4, or a non-"li" value, fails the
            // state.
            if (tasks == null || tasks.GetType().Name != "li" || (int)count.Invoke(tasks, null) != 3) throw new FormatException("Three tasks required");
            state.tasks = new TaskData[3];
            for (var i = 0; i < 3; i++)
            {
                var node = index.Invoke(tasks, new object[] { i });
                if (node == null || node.GetType().Name != "lk") throw new FormatException("Invalid task object");
                state.tasks[i] = new TaskData();
                Scalars(node, state.tasks[i]);
            }
            // The event is read leniently, so a missing or bad event gives null while the tasks
            // still stand.
            state.@event = ReadEvent(Child(root, "event"));
            return state;
        }

        internal static EventData ReadEvent(object node)
        {
            // A missing key comes back as null and returns here without any warning.
            if (!IsObject(node)) return null;
            try
            {
                var response = new EventData();
                response.id = Text(node, "id");
                response.title = NotNull(Text(node, "title"));
                response.start = NotNull(Text(node, "start"));
                response.end = NotNull(Text(node, "end"));
                response.goal = Int(node, "goal", 0);
                // A missing or unparsable goal defaults to 0 and is rejected, so the catch hides
                // the event.
                if (response.goal <= 0) throw new FormatException("goal " + Text(node, "goal"));
                // Progress is clamped into 0..goal: with goal 10, a progress of 14 becomes 10, -3
                // becomes 0, and text that does not parse becomes 0.
                response.progress = Math.Max(0, Math.Min(Int(node, "progress", 0), response.goal));
                // Unlike Flag, these booleans are lenient: anything but the exact "true" is false.
                response.done = Text(node, "done") == "true";
                response.rewarded = Text(node, "rewarded") == "true";
                response.claimable = Text(node, "claimable") == "true";
                // A rewarded event always counts as claimed.
                response.claimed = response.rewarded || Text(node, "claimed") == "true";
                response.description = NotNull(Text(node, "description"));
                response.claim_until = NotNull(Text(node, "claim_until"));
                response.paid_elsewhere = Text(node, "paid_elsewhere") == "true";
                response.penalty = Text(node, "penalty") == "true";
                response.penalty_days = Int(node, "penalty_days", 0);
                var rewardNode = Child(node, "reward");
                if (IsObject(rewardNode))
                {
                    response.reward_kb = Int(rewardNode, "kb", 0);
                    response.reward_xp = Int(rewardNode, "xp", 0);
                    var name = NotNull(Text(rewardNode, "item_name"));
                    // Item fields are set only when a name is present; item_days falls back to -2
                    // when unparsable.
                    if (name.Length > 0)
                    {
                        response.item_name = name;
                        response.item_days = Int(rewardNode, "item_days", -2);
                        response.item_ref = NotNull(Text(rewardNode, "item_ref"));
                    }
                }
                // A title, item name or description over 256 characters discards the whole event.
                if (response.title.Length > 256 || response.item_name.Length > 256 || response.description.Length > 256) throw new FormatException("Text length");
                return response;
            }
            catch (Exception error)
            {
                // The static flag limits the warning to one per process; later failures return
                // null silently.
                if (!eventWarned) { eventWarned = true; Debug.LogWarning("[DailyQuests] The quests answer's event is unreadable, its bar is hidden: " + error.Message); }
                return null;
            }
        }

        /// <summary>
        /// The literal text "null" is mapped to an empty string.
        /// </summary>
        private static string NotNull(string text) { return text == "null" ? "" : text; }

        /// <summary>
        /// Returns the fallback when the key is missing or its text is not a plain signed integer.
        /// </summary>
        private static int Int(object node, string key, int otherwise)
        {
            int value;
            return int.TryParse(Text(node, key), Fixed, CultureInfo.InvariantCulture, out value) ? value : otherwise;
        }
    }
}
