/*
 * Builds a hidden, click-through hover card for a fixed demo unit, and finds parts of that card so
 * a highlight can outline them. Create parses the embedded definition and fills the host through
 * UnitCardBuilder.ForUnit and HoverCard.BuildInto. RectOf then finds parts by class names and
 * child order through Find and its helpers, and merges several rects for the compound parts. Every
 * lookup depends on the card builder's row order and class names.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public static class TutorialDemoCard
{
    /// <summary>
    /// Written with single quotes so it fits in a C# string. Create turns every single quote into a
    /// double quote before parsing, so no text value here may contain an apostrophe.
    /// </summary>
    const string Json = "{'id':'tutorial_demo','displayName':'Grumples','race':'earthlings','tier':2,'cost':225,'role':'A terrifying, powerful, omnipowered herald of Doom. Could kill you, but loves you too much.','tags':['Heavy','Mechanical','Ranged'],'health':{'max':50,'maxShields':30,'healthRegenDelay':5,'healthRegenRate':0.5,'shieldRegenDelay':3,'shieldRegenRate':1},'defense':{'armor':2,'sightRange':9,'isCloaked':true,'canDetect':true},'flight':{'isFlying':false},'movement':{'speed':4.8},'attack':{'aggroRange':20,'airFirstInRange':true,'ground':{'canAttack':true,'tracer':'orb','name':'Flame Lance','cooldown':1.0,'targeting':{'range':8},'delivery':{'path':'Arc','speed':10},'shape':{'type':'circle','radius':2,'falloff':'Diminishing'},'damage':{'amount':5,'hitCount':2,'bonus':[{'tag':'Light','extra':4}]}},'air':{'canAttack':true,'tracer':'bolt','name':'Skyburst','cooldown':1.0,'targeting':{'range':10},'delivery':{'path':'Straight','speed':14},'damage':{'amount':4,'hitCount':1}}},'onHitEffects':[{'type':'DamageOverTime','magnitude':0.5,'duration':3,'durationRule':'Reset','magnitudeRule':'Increase'}],'aura':{'radius':3,'effects':[{'type':'ArmorAdd','magnitude':0.5,'duration':0.4,'durationRule':'Reset','magnitudeRule':'Overwrite'}]},'ability':{'type':'SelfStatus','cooldown':12,'effects':[{'type':'Rooted','magnitude':1,'duration':5},{'type':'ArmorAdd','magnitude':3,'duration':5}]}}";

    public static VisualElement Create()
    {
        var host = new VisualElement { pickingMode = PickingMode.Ignore };
        host.AddToClassList("hover-card");
        host.style.left = 24f;
        host.style.top = 70f;
        // The host starts hidden, so RectOf returns null for every part until something shows it.
        host.style.display = DisplayStyle.None;
        // A failure while parsing or building is logged, and the empty host is still returned and
        // made click-through.
        try
        {
            UnitDefinition def = JsonUtility.FromJson<UnitDefinition>(Json.Replace('\'', '"'));
            HoverCard.BuildInto(host, UnitCardBuilder.ForUnit(def));
        }
        catch (System.Exception e) { Debug.LogWarning("[Tutorial] could not build the demo unit card: " + e.Message); }
        // Runs after BuildInto so the children it added are covered too. Picking mode is set per
        // element, so marking only the host would leave its children catching the pointer.
        MakeClickThrough(host);
        return host;
    }

    static void MakeClickThrough(VisualElement e)
    {
        e.pickingMode = PickingMode.Ignore;
        foreach (VisualElement child in e.Children()) MakeClickThrough(child);
    }

    /// <summary>
    /// Fixed parts are matched directly: by the first element with a class, by the card's second
    /// child, or by the nth hover-card-row. Attack parts come from the first hover-card-section
    /// that holds an hc-arow. AttackTable and AttackAll match neither switch and return null.
    /// </summary>
    static VisualElement Find(VisualElement card, Part part)
    {
        switch (part)
        {
            case Part.Whole: return card;
            case Part.Header: return card.Q(className: "hover-card-header");
            case Part.TypeLine: return card.childCount > 1 ? card[1] : null;
            case Part.Role: return card.Q(className: "hover-card-text");
            case Part.Health: return NthRow(card, 0);
            case Part.ArmorSpeed: return NthRow(card, 1);
            case Part.Tags: return NthRow(card, 2);
            case Part.HitLine: return card.Q(className: "hc-special-under");
            case Part.Aura: return SpecialByTag(card, "AURA");
            case Part.Ability: return SpecialByTag(card, "ABILITY");
        }
        VisualElement attackSection = null;
        foreach (VisualElement s in card.Query(className: "hover-card-section").ToList())
        {
            if (s.Q(className: "hc-arow") != null) { attackSection = s; break; }
        }
        if (attackSection == null) return null;
        List<VisualElement> rows = attackSection.Query(className: "hc-arow").ToList();
        switch (part)
        {
            // rows[0] is the attack head and rows[1] the first attack row. The flow line and the
            // bonus line are the siblings that follow rows[1].
            case Part.AttackHead: return rows.Count > 0 ? rows[0] : null;
            case Part.AttackRow: return rows.Count > 1 ? rows[1] : null;
            case Part.AttackFlow: return rows.Count > 1 ? Next(attackSection, rows[1]) : null;
            case Part.AttackBonus:
            {
                if (rows.Count <= 1) return null;
                VisualElement flow = Next(attackSection, rows[1]);
                VisualElement bonus = flow != null ? Next(attackSection, flow) : null;
                // The element after the flow only counts as the bonus when it has hc-chips, so a
                // unit with no bonus gives null rather than the next row.
                return bonus != null && bonus.ClassListContains("hc-chips") ? bonus : null;
            }
        }
        return null;
    }

    static VisualElement SpecialByTag(VisualElement card, string tag)
    {
        foreach (VisualElement row in card.Query(className: "hc-special").ToList())
        {
            // The hit line also has hc-special, so it is skipped. A row matches only when its
            // hc-tag label reads exactly the given tag, such as AURA.
            if (row.ClassListContains("hc-special-under")) continue;
            Label l = row.Q<Label>(className: "hc-tag");
            if (l != null && l.text == tag) return row;
        }
        return null;
    }

    static VisualElement NthRow(VisualElement card, int n)
    {
        List<VisualElement> rows = card.Query(className: "hover-card-row").ToList();
        return n < rows.Count ? rows[n] : null;
    }

    static VisualElement Next(VisualElement parent, VisualElement child)
    {
        int i = parent.IndexOf(child);
        // Null when child isn't a direct child (IndexOf gives -1) or is the last child.
        return i >= 0 && i + 1 < parent.childCount ? parent[i + 1] : null;
    }

    public enum Part
    {
        Whole, Header, TypeLine, Role, Health, ArmorSpeed, Tags,
        AttackHead, AttackRow, AttackFlow, AttackBonus, HitLine, AttackTable, AttackAll,
        Aura, Ability,
    }

    /// <summary>The rect the coach-mark's highlight should outline for a part of the card, with a small
    /// breathing-room margin. Null while the card isn't showing or the part has no visible element.</summary>
    public static Rect? RectOf(VisualElement card, Part part)
    {
        if (card == null || card.resolvedStyle.display == DisplayStyle.None) return null;
        // Union compounds emit no element of their own (Find has nothing to return for them); the highlight is the
        // bounding box of the layout parts listed.
        if (part == Part.AttackTable)
            return Union(RectOf(card, Part.AttackHead), RectOf(card, Part.AttackRow), RectOf(card, Part.AttackFlow), RectOf(card, Part.AttackBonus));
        if (part == Part.AttackAll)
            return Union(RectOf(card, Part.AttackHead), RectOf(card, Part.AttackRow), RectOf(card, Part.AttackFlow), RectOf(card, Part.AttackBonus), RectOf(card, Part.HitLine));
        VisualElement e = Find(card, part);
        // Elements narrower than 2 px count as not laid out and give null. Example: a part at (10,
        // 20) sized 100 by 30 becomes (7, 18) sized 106 by 34. The whole card gets 4 px on every
        // side instead.
        if (e == null || e.resolvedStyle.display == DisplayStyle.None || e.worldBound.width < 2f) return null;
        Rect r = e.worldBound;
        return part == Part.Whole
            ? new Rect(r.xMin - 4f, r.yMin - 4f, r.width + 8f, r.height + 8f)
            : new Rect(r.xMin - 3f, r.yMin - 2f, r.width + 6f, r.height + 4f);
    }

    static Rect? Union(params Rect?[] rects)
    {
        Rect? u = null;
        foreach (Rect? r in rects)
        {
            if (r == null) continue;
            // Each rect widens the running box to the min and max of both. Nulls are skipped, and
            // if every entry is null the result stays null.
            u = u == null ? r : Rect.MinMaxRect(
                Mathf.Min(u.Value.xMin, r.Value.xMin), Mathf.Min(u.Value.yMin, r.Value.yMin),
                Mathf.Max(u.Value.xMax, r.Value.xMax), Mathf.Max(u.Value.yMax, r.Value.yMax));
        }
        return u;
    }
}
