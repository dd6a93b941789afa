/*
 * Fills the ccAdminName, ccAdminDesc and ccAdminDescAdditional fields of a bo entry, and the name
 * and the positive and negative descriptions of a ba entry, from keyed text held in an fl or ln
 * object. For each field it tries a fixed list of keys in order and takes the first value that is
 * not empty. The two lookup helpers turn a missing object, a missing key and an empty value into
 * the same empty string, so each Apply method tests only one condition. A field is written only
 * when some key yields text, so an existing value survives when nothing matches. CopyOverrides
 * then carries the fields already set on one bo over to another under the same non-empty rule.
 */
using CCNetcodeRuntime;

/// <summary>
/// Copies override text fields onto game catalog entries for PREFS / menu.
/// </summary>
public static class CCCatalogTextOverrides
{
    /// <summary>
    /// Returns the bmu text of field k in o. It returns an empty string when o is null, when o has
    /// no such field, or when the text is empty. It never returns null, so callers only need
    /// IsNullOrEmpty.
    /// </summary>
    private static string PickFl(fl o, string k)
    {
        if (o != null)
        {
            fl f = o.GetField(k);
            if (f != null)
            {
                string v = f.bmu;
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
        }
        return "";
    }

    /// <summary>
    /// Has the same contract as PickFl, but for ln: the child is found through the indexer and its
    /// text is read from Value.
    /// </summary>
    private static string PickLn(ln o, string k)
    {
        if (o != null)
        {
            ln f = o[k];
            if (f != null)
            {
                string v = f.Value;
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
        }
        return "";
    }

    /// <summary>
    /// A null target is ignored. A null o is accepted, because PickFl then yields empty for every
    /// key and nothing is written. Example: if o holds only "desc" = "Heavy armour",
    /// localized_description and description both come back empty, so ccAdminDesc becomes "Heavy
    /// armour"; ccAdminName and ccAdminDescAdditional keep their earlier values.
    /// </summary>
    public static void ApplyFl(bo target, fl o)
    {
        if (target == null) return;
        string s;
        // Display name: display_name → localized_name
        s = PickFl(o, "display_name");
        if (!string.IsNullOrEmpty(s)) target.ccAdminName = s;
        else
        {
            s = PickFl(o, "localized_name");
            if (!string.IsNullOrEmpty(s)) target.ccAdminName = s;
        }
        // Description: localized_description → description → desc
        s = PickFl(o, "localized_description");
        if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
        else
        {
            s = PickFl(o, "description");
            if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
            else
            {
                s = PickFl(o, "desc");
                if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
            }
        }
        // Additional: localized_description_additional → description_additional → desc_additional → desca
        s = PickFl(o, "localized_description_additional");
        if (!string.IsNullOrEmpty(s)) target.ccAdminDescAdditional = s;
        else
        {
            s = PickFl(o, "description_additional");
            if (!string.IsNullOrEmpty(s)) target.ccAdminDescAdditional = s;
            else
            {
                s = PickFl(o, "desc_additional");
                if (!string.IsNullOrEmpty(s)) target.ccAdminDescAdditional = s;
                else
                {
                    s = PickFl(o, "desca");
                    if (!string.IsNullOrEmpty(s)) target.ccAdminDescAdditional = s;
                }
            }
        }
    }

    /// <summary>
    /// Mirrors ApplyFl key for key, using ln lookups instead. When either key list is edited, the
    /// other should be changed to match.
    /// </summary>
    public static void ApplyLn(bo target, ln o)
    {
        if (target == null) return;
        string s;
        s = PickLn(o, "display_name");
        if (!string.IsNullOrEmpty(s)) target.ccAdminName = s;
        else
        {
            s = PickLn(o, "localized_name");
            if (!string.IsNullOrEmpty(s)) target.ccAdminName = s;
        }
        s = PickLn(o, "localized_description");
        if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
        else
        {
            s = PickLn(o, "description");
            if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
            else
            {
                s = PickLn(o, "desc");
                if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
            }
        }
        s = PickLn(o, "localized_description_additional");
        if (!string.IsNullOrEmpty(s)) target.ccAdminDescAdditional = s;
        else
        {
            s = PickLn(o, "description_additional");
            if (!string.IsNullOrEmpty(s)) target.ccAdminDescAdditional = s;
            else
            {
                s = PickLn(o, "desc_additional");
                if (!string.IsNullOrEmpty(s)) target.ccAdminDescAdditional = s;
                else
                {
                    s = PickLn(o, "desca");
                    if (!string.IsNullOrEmpty(s)) target.ccAdminDescAdditional = s;
                }
            }
        }
    }

    /// <summary>
    /// For ba entries the name chain starts with "name". The text is split into a positive field,
    /// ccAdminDesc, and a negative field, ccAdminNDesc, and each has its own key order.
    /// </summary>
    public static void ApplyBaLn(ba target, ln o)
    {
        if (target == null) return;
        string s;
        s = PickLn(o, "name");
        if (!string.IsNullOrEmpty(s)) target.ccAdminName = s;
        else
        {
            s = PickLn(o, "display_name");
            if (!string.IsNullOrEmpty(s)) target.ccAdminName = s;
            else
            {
                s = PickLn(o, "localized_name");
                if (!string.IsNullOrEmpty(s)) target.ccAdminName = s;
            }
        }
        s = PickLn(o, "bonus_text");
        if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
        else
        {
            s = PickLn(o, "positive_desc");
            if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
            else
            {
                // Do not use ndesc here — that is the negative row.
                s = PickLn(o, "localized_description_additional");
                if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
                else
                {
                    s = PickLn(o, "desca");
                    if (!string.IsNullOrEmpty(s)) target.ccAdminDesc = s;
                }
            }
        }
        // The negative text is kept apart from the positive chain above, so a row holding only
        // negative keys leaves ccAdminDesc unchanged.
        s = PickLn(o, "negative_desc");
        if (!string.IsNullOrEmpty(s)) target.ccAdminNDesc = s;
        else
        {
            s = PickLn(o, "negative_bonus_text");
            if (!string.IsNullOrEmpty(s)) target.ccAdminNDesc = s;
            else
            {
                s = PickLn(o, "ndesc");
                if (!string.IsNullOrEmpty(s)) target.ccAdminNDesc = s;
            }
        }
    }

    /// <summary>
    /// A field on src overwrites the matching field on target only when it is non-empty; a null or
    /// empty value on src leaves the target's value in place. Nothing happens if either argument is
    /// null.
    /// </summary>
    public static void CopyOverrides(bo target, bo src)
    {
        if (target == null || src == null)
            return;
        if (!string.IsNullOrEmpty(src.ccAdminName))
            target.ccAdminName = src.ccAdminName;
        if (!string.IsNullOrEmpty(src.ccAdminDesc))
            target.ccAdminDesc = src.ccAdminDesc;
        if (!string.IsNullOrEmpty(src.ccAdminDescAdditional))
            target.ccAdminDescAdditional = src.ccAdminDescAdditional;
    }
}
