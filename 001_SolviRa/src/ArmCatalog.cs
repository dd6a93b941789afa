using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using UnityEngine;

namespace SolviRa
{
    // The game's own emblem list, and how our emblems join it. Everything is
    // reached through reflection and checked on the way in: the game's names and
    // signatures can move, and then the shop must find out by itself instead of
    // breaking. With any of it missing ArmCatalog switches itself off; the shop
    // just does not offer the feature.
    internal static class ArmCatalog
    {
        private const BindingFlags S = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags I = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const int OursFrom = 1000;

        private static bool bound, ready;
        private static Type by, bx;
        private static MethodInfo arms, defaults, hided, armId, armIco;
        private static MethodInfo onInit;
        private static MethodInfo changeArm, selectedClan, clanArm, clanId;
        private static MethodInfo url;
        private static FieldInfo instance;
        private static ConstructorInfo call;
        private static EventInfo complete;
        private static object text;
        private static Delegate done;

        private static float askedAt = -100f;

        internal static bool Waiting
        {
            get { return asking && Time.realtimeSinceStartup - askedAt < 20f; }
        }

        private static bool Bind()
        {
            if (bound) return ready;
            bound = true;
            try
            {
                var asm = Assembly.Load("Assembly-CSharp");
                by = asm.GetType("by", true);                       // the list of emblems
                bx = asm.GetType("bx", true);                       // one emblem
                var settings = asm.GetType("cf", true);             // the clan settings
                var clan = asm.GetType("bw", true);                 // one clan
                var ajax = asm.GetType("x", true);                  // the request record

                arms = by.GetMethod("get_Arms", S, null, Type.EmptyTypes, null);
                defaults = by.GetMethod("get_DefaultArms", S, null, Type.EmptyTypes, null);
                hided = by.GetMethod("get_Hided", S, null, Type.EmptyTypes, null);
                foreach (var f in by.GetFields(S)) if (f.FieldType == by) instance = f;
                onInit = by.GetMethod("OnInit", I, null, new[] { typeof(object), ajax }, null);

                armId = bx.GetMethod("get_ArmID", I, null, Type.EmptyTypes, null);
                armIco = bx.GetMethod("get_Ico", I, null, Type.EmptyTypes, null);

                changeArm = settings.GetMethod("ChangeArm", S, null, new[] { typeof(int), typeof(int) }, null);
                selectedClan = settings.GetMethod("get_SelectedClan", S, null, Type.EmptyTypes, null);
                clanArm = clan.GetMethod("get_ArmsID", I, null, Type.EmptyTypes, null);
                clanId = clan.GetMethod("get_ClanID", I, null, Type.EmptyTypes, null);
                url = asm.GetType("mp", true).GetMethod("get_CLAN_ARMS_URL", S, null, Type.EmptyTypes, null);

                var ajaxType = asm.GetType("Ajax", true);
                request = ajaxType.GetMethod("Request", S, null, new[] { ajax }, null);

                var caller = ajax.GetNestedType("a", BindingFlags.NonPublic | BindingFlags.Public);
                call = ajax.GetConstructor(I, null, new[] { typeof(string), typeof(bool), typeof(object), caller }, null);
                complete = ajax.GetEvent("OnComplete", I);
                text = Enum.Parse(caller, "Text");
                done = Delegate.CreateDelegate(complete.EventHandlerType,
                    typeof(ArmCatalog).GetMethod("Done", S));

                ready = arms != null && defaults != null && instance != null && onInit != null
                    && armId != null && armIco != null
                    && changeArm != null && selectedClan != null && clanArm != null && clanId != null
                    && url != null && request != null && call != null;
                if (!ready)
                    Debug.LogWarning("[DailyQuests] Clan shop emblems off: a game member is missing.");
            }
            catch (Exception e)
            {
                // Bind() can fail once; binding is never retried (bound stays true).
                ready = false;
                Debug.LogWarning("[DailyQuests] Clan shop emblems off: " + e.GetType().Name + " " + e.Message);
            }
            return ready;
        }

        // The emblem with that number, whichever list it sits in.
        private static object Arm(int id)
        {
            foreach (var getter in new[] { arms, hided })
            {
                IList list = getter == null ? null : getter.Invoke(null, null) as IList;
                if (list == null) continue;
                foreach (var a in list)
                    if (a != null
                        && Convert.ToInt32(armId.Invoke(a, null), CultureInfo.InvariantCulture) == id) return a;
            }
            return null;
        }

        internal static bool Has(int id)
        {
            try { return Bind() && Arm(id) != null; }
            catch (Exception) { return false; }
        }

        internal static Texture Icon(int id)
        {
            try
            {
                object a = Bind() ? Arm(id) : null;
                return a == null ? null : armIco.Invoke(a, null) as Texture;
            }
            catch (Exception) { return null; }
        }

        internal static int Current()
        {
            try
            {
                object clan = Bind() ? selectedClan.Invoke(null, null) : null;
                return clan == null ? 0 : Convert.ToInt32(clanArm.Invoke(clan, null), CultureInfo.InvariantCulture);
            }
            catch (Exception) { return 0; }
        }

        // Changes the emblem of the clan being looked at, locally and on the server.
        // The returned text is for the buyer; empty means nothing was wrong.
        internal static string Set(int id)
        {
            try
            {
                if (!Bind()) return "Гербы сейчас недоступны.";
                if (Arm(id) == null)
                {
                    // Not in the list: reread it, it may have been bought meanwhile.
                    Refresh(true);
                    return "Обновляем список гербов игры. Нажмите ещё раз через пару секунд.";
                }
                object clan = selectedClan.Invoke(null, null);
                if (clan == null) return "Клан не загружен.";
                changeArm.Invoke(null, new object[] { Convert.ToInt32(clanId.Invoke(clan, null), CultureInfo.InvariantCulture), id });
                return "";
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DailyQuests] Clan shop: setting the emblem failed: " + Inner(e));
                return "Не удалось поставить герб.";
            }
        }

        // Rereads the game's emblem list: something we offer may have left it.
        // False when not asked, or already asking.
        internal static bool Refresh(bool force)
        {
            float now = Time.realtimeSinceStartup;
            if (Waiting || !force && now - askedAt < 20f) return false;
            try
            {
                if (!Bind()) return false;
                askedAt = now;
                asking = true;
                var caller = call.Invoke(new object[] { url.Invoke(null, null), false, null, text });
                complete.AddEventHandler(caller, done);
                request.Invoke(null, new[] { caller });
                return true;
            }
            catch (Exception e)
            {
                asking = false;
                Debug.LogWarning("[DailyQuests] Clan shop: the emblem list reread failed: " + Inner(e));
                return false;
            }
        }

        private static void Done(object reply, object source)
        {
            asking = false;
            bool timely = false;
            try { timely = Locks(reply == null ? null : reply.ToString()); }
            catch (Exception e)
            {
                Debug.LogWarning("[DailyQuests] Clan settings emblems: the locks were not read: " + Inner(e));
            }
            // Only when the locks of this answer were taken do the emblems it was
            // asked for count as reread.
            if (timely) { rereadFor.UnionWith(rereading); }
            rereading.Clear();
            try { Merge(reply, source); }
            catch (Exception e)
            {
                Debug.LogWarning("[DailyQuests] Clan shop: the emblem list answer was not taken: " + Inner(e));
            }
        }

        // Adds the emblems of an answer that the game's list does not yet have.
        // OnInit runs on a fresh, uninitialized instance of by whose list fields
        // are new and empty, so the game's own lists are not written twice.
        // Returns how many were added; throws when by's layout does not allow it.
        internal static int Merge(object reply, object source)
        {
            if (!Bind()) return 0;
            object list = instance.GetValue(null);
            IList arms = ArmCatalog.arms.Invoke(null, null) as IList;
            IList defs = defaults.Invoke(null, null) as IList;
            if (list == null || arms == null || defs == null) return 0;

            object copy = FormatterServices.GetUninitializedObject(by);
            FieldInfo first = null, second = null;
            foreach (var f in by.GetFields(I))
                if (typeof(IList).IsAssignableFrom(f.FieldType))
                {
                    object was = f.GetValue(list);
                    if (object.ReferenceEquals(was, arms)) first = f;
                    else if (object.ReferenceEquals(was, defs)) second = f;
                    f.SetValue(copy, Activator.CreateInstance(f.FieldType));
                }
            if (first == null || second == null) throw new InvalidOperationException("the emblem lists of by not found");
            onInit.Invoke(copy, new[] { reply, source });

            var mine = (IList)first.GetValue(copy);
            var mineDef = (IList)second.GetValue(copy);
            int gave = 0;
            foreach (var a in mine)
            {
                if (a == null || Arm(Convert.ToInt32(armId.Invoke(a, null), CultureInfo.InvariantCulture)) != null) continue;
                arms.Add(a);
                if (mineDef.Contains(a)) defs.Add(a);
                gave++;
            }
            return gave;
        }

        // Every lobby frame: emblems without a picture get theirs, and the
        // settings grid is filtered by the locks.
        private static float healAt;
        private static bool healOff;
        private static bool healBound;
        private static Func<IList> armList;        // by.Arms: ours and the rest
        private static Func<IList> hiddenList;     // by.Hided: the rest, out of the shop
        private static Func<object, int> armOf;
        private static Func<object, Texture2D> pictureOf;
        private static Func<object, string> addressOf;
        private static Action<object, Texture2D> show;

        // Typed accessors for bx's members, emitted as IL so the private fields
        // are read and written without reflection on every frame.
        private static bool BindHeal()
        {
            FieldInfo picture = bx.GetField("k", I);                 // the texture on the arm
            FieldInfo loading = bx.GetField("ou", I);                // true while it is fetched
            FieldInfo address = bx.GetField("ov", I);                // its address
            if (picture == null || picture.FieldType != typeof(Texture2D)
                || loading == null || loading.FieldType != typeof(bool)
                || !typeof(IList).IsAssignableFrom(arms.ReturnType)
                || armId.ReturnType != typeof(int)) return false;

            armList = (Func<IList>)Emit(typeof(Func<IList>), typeof(IList), Type.EmptyTypes,
                g => g.Emit(OpCodes.Call, arms));
            if (hided != null && typeof(IList).IsAssignableFrom(hided.ReturnType))
                hiddenList = (Func<IList>)Emit(typeof(Func<IList>), typeof(IList), Type.EmptyTypes,
                    g => g.Emit(OpCodes.Call, hided));
            else Debug.LogWarning("[DailyQuests] Clan settings emblems: by.get_Hided not found; the settings grid offers every emblem.");
            armOf = (Func<object, int>)Emit(typeof(Func<object, int>), typeof(int), new[] { typeof(object) },
                g => { Arm(g); g.Emit(OpCodes.Callvirt, armId); });
            pictureOf = (Func<object, Texture2D>)Emit(typeof(Func<object, Texture2D>), typeof(Texture2D), new[] { typeof(object) },
                g => { Arm(g); g.Emit(OpCodes.Ldfld, picture); });
            if (address != null && address.FieldType == typeof(string))
                addressOf = (Func<object, string>)Emit(typeof(Func<object, string>), typeof(string), new[] { typeof(object) },
                    g => { Arm(g); g.Emit(OpCodes.Ldfld, address); });
            show = (Action<object, Texture2D>)Emit(typeof(Action<object, Texture2D>), typeof(void), new[] { typeof(object), typeof(Texture2D) }, g =>
            {
                Arm(g); g.Emit(OpCodes.Ldarg_1); g.Emit(OpCodes.Stfld, picture);
                Arm(g); g.Emit(OpCodes.Ldc_I4_0); g.Emit(OpCodes.Stfld, loading);
            });
            return true;
        }

        internal static void Heal(float now, bool lobby)
        {
            ArmPictures.Pump(now, lobby);
            if (!lobby || healOff || now < healAt && !ArmPictures.Ready && !locksChanged) return;
            ArmPictures.Ready = false;
            healAt = now + 3f;                        // the long pulse; short after a delivery
            try
            {
                if (!Bind()) return;
                if (!healBound)
                {
                    healBound = true;
                    if (!BindHeal()) { healOff = true; Debug.LogWarning("[DailyQuests] Emblem pictures repair off: bx.k or bx.ou not found; the game's own pictures are shown."); return; }
                }
                ArmPictures.Warm();
                IList all = armList();
                IList hidden = hiddenList == null ? null : hiddenList();
                if (all == null || all.Count == 0) { healAt = now; return; }
                bool fetched = false;
                for (int pass = 0; pass < 2; pass++)
                {
                    IList list = pass == 0 ? all : hidden;
                    for (int i = 0; list != null && i < list.Count; i++)
                    {
                        object a = list[i];
                        if (a == null || pictureOf(a) != null) continue;
                        int id = armOf(a);
                        // The address the item came with when it came from the site:
                        // one fetch per emblem, however many frames look at it.
                        string where = addressOf != null ? addressOf(a)
                            : id >= OursFrom ? "/api/game/clan/arm-image/"
                                + id.ToString(CultureInfo.InvariantCulture) + ".png" : null;
                        Texture2D ready = where == null ? null : ArmPictures.Get(id, where) as Texture2D;
                        if (ready != null) show(a, ready);
                        else fetched |= ArmPictures.Coming(id);
                    }
                }
                if (fetched) healAt = now + 0.25f;     // pictures keep coming: look again soon
                // While no locks are known, ask for them at most once a minute and
                // not over a request already waiting.
                if (!locksKnown && !Waiting && now - locksAskedAt >= 60f)
                { locksAskedAt = now; Refresh(false); }
                locksChanged = false;
                if (hidden != null && !pickOff) try { Pick(all, hidden); }
                catch (Exception e)
                {
                    pickOff = true;
                    Debug.LogWarning("[DailyQuests] Clan settings emblems: the filter is off, every emblem is offered: " + Inner(e));
                }
            }
            catch (Exception e)
            {
                healOff = true;
                Debug.LogWarning("[DailyQuests] Emblem pictures repair off: " + Inner(e));
            }
        }

        // Rereads the locks once the last answer taken is ten minutes old.
        internal static void Freshen()
        {
            if (locksKnown && Time.realtimeSinceStartup - takenAt >= 600f) Refresh(false);
        }

        internal static bool Pickable(int id)
        {
            return id < OursFrom || locksKnown && unlocked.Contains(id);
        }

        // True when the emblem is not in the game's list, or is one of ours that
        // is locked and was not among those a reread was asked for.
        internal static bool Behind(int id)
        {
            return !Has(id)
                || id >= OursFrom && locksKnown && !unlocked.Contains(id) && !rereadFor.Contains(id);
        }

        // Asks for a reread; an emblem already in the list is remembered so that
        // it counts as reread once the locks of that answer come in.
        internal static void Reread(int id)
        {
            bool owned = Has(id);
            if (Refresh(false) && owned) rereading.Add(id);
        }

        private static readonly HashSet<int> unlocked = new HashSet<int>();
        private static readonly HashSet<int> rereadFor = new HashSet<int>();
        private static readonly HashSet<int> rereading = new HashSet<int>();
        private static float locksAskedAt = -1000f;

        private static bool Locks(string text)
        {
            object root = NativeResponse.Root(text, 1048576);
            if (NativeResponse.Text(root, "result") != "true") return false;
            object items = NativeResponse.Child(root, "arms");
            if (!NativeResponse.IsArray(items)) return false;
            var open = new List<int>();
            var ours = new List<int>();
            var small = new List<string>();
            var big = new List<string>();
            bool any = false;
            for (int i = 0; i < NativeResponse.Count(items); i++)
            {
                object row = NativeResponse.At(items, i);
                int id;
                if (!NativeResponse.IsObject(row)
                    || !int.TryParse(NativeResponse.Text(row, "aid"),
                        NumberStyles.None, CultureInfo.InvariantCulture, out id)
                    || id < OursFrom) continue;
                any = true;
                if (NativeResponse.Text(row, "locked") != "true") open.Add(id);
                ours.Add(id);
                small.Add(NativeResponse.Text(row, "a64"));
                big.Add(NativeResponse.Text(row, "a100"));
            }
            // No emblem of ours in the answer while the game's list has some: the
            // site sent its fallback, and the locks stay as they were.
            if (!any && Listed())
            {
                if (!fallbackSaid)
                {
                    fallbackSaid = true;
                    Debug.LogWarning("[DailyQuests] Clan settings emblems: the arms list came without ours (the site's fallback); the locks stay as they were.");
                }
                return false;
            }
            unlocked.Clear();
            unlocked.UnionWith(open);
            ArmAnim.Versions(ours, small, big);
            locksKnown = locksChanged = true;
            takenAt = Time.realtimeSinceStartup;
            return true;
        }

        // Whether the game's lists hold any emblem of ours.
        private static bool Listed()
        {
            if (!Bind()) return false;
            foreach (var getter in new[] { arms, hided })
            {
                IList list = getter == null ? null : getter.Invoke(null, null) as IList;
                if (list == null) continue;
                foreach (var a in list)
                    if (a != null
                        && Convert.ToInt32(armId.Invoke(a, null), CultureInfo.InvariantCulture) >= OursFrom)
                        return true;
            }
            return false;
        }

        // The order each emblem was first seen in.
        private static readonly Dictionary<object, int> rank = new Dictionary<object, int>();

        // Moves the emblems a click cannot take yet from the list into the hidden
        // one, and back once they are pickable, keeping the order first seen.
        private static void Pick(IList list, IList hidden)
        {
            bool needed = false;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null)
                {
                    if (!rank.ContainsKey(list[i])) rank[list[i]] = rank.Count;
                    if (!needed && !Pickable(armOf(list[i]))) needed = true;
                }
            for (int i = 0; i < hidden.Count && !needed; i++)
                if (hidden[i] != null && moved.Contains(hidden[i]) && Pickable(armOf(hidden[i]))) needed = true;
            if (!needed) return;

            var order = new List<object>();
            foreach (var a in list) order.Add(a);
            for (int i = hidden.Count - 1; i >= 0; i--)
                if (hidden[i] != null && moved.Contains(hidden[i]))
                { order.Add(hidden[i]); hidden.RemoveAt(i); }
            moved.Clear();
            int last = rank.Count;
            order.Sort((x, y) =>
            {
                int a = x == null ? last : rank[x], b = y == null ? last : rank[y];
                return a.CompareTo(b);
            });
            list.Clear();
            foreach (var a in order)
            {
                if (a == null || Pickable(armOf(a))) { list.Add(a); continue; }
                hidden.Add(a);
                moved.Add(a);
            }
        }

        private static readonly HashSet<object> moved = new HashSet<object>();

        private static bool locksKnown, locksChanged, pickOff, fallbackSaid;
        private static float takenAt;

        // One reread at a time.
        private static bool asking;

        private static MethodInfo request;
        private static void Arm(ILGenerator g)
        {
            g.Emit(OpCodes.Ldarg_0);
            g.Emit(OpCodes.Castclass, bx);
        }

        // Compiles the body into a delegate of the given kind.
        private static Delegate Emit(Type kind, Type returns, Type[] args, Action<ILGenerator> body)
        {
            var m = new DynamicMethod("CCArmHeal", returns, args, typeof(ArmCatalog).Module, true);
            var g = m.GetILGenerator();
            body(g);
            g.Emit(OpCodes.Ret);
            return m.CreateDelegate(kind);
        }

        private static string Inner(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            return e.GetType().Name + " " + e.Message;
        }
    }
}
