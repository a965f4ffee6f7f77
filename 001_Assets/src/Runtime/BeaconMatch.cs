/*
 * Relays one pilot's order code to bots on the same team through their BeaconBot components and
 * announces each accepted order through Mode. A directed request reaches one named teammate. An
 * undirected one either raises alert on every eligible bot or assigns the order to the two
 * eligible bots nearest the destination. Mode must be set before Clear or Request runs, since both
 * read Mode.Pilots.
 */
using System.Collections.Generic;
using UnityEngine;

// Traslada las órdenes de un jugador a los bots de su mismo equipo.
public class TeamDirector
{
    public BeaconMode Mode;
    float next;

    public void Clear() { foreach (var pilot in Mode.Pilots) { var bot = pilot.Mech.GetComponent<BeaconBot>(); if (bot != null) bot.ClearOrder(); } }

    public void Update()
    {
        if (Time.time < next) return;
        next = Time.time + 0.5f;
    }

    /// <summary>
    /// With a recipient, only codes 2, 3, 4 and 6 have an effect. Without one, only codes 2 to 5
    /// reach any bot, and code 5 also needs a markable target.
    /// </summary>
    public void Request(PilotState sender, int code, PracticeTarget marked = null, PilotState recipient = null)
    {
        if (recipient != null)
        {
            // The recipient must be a different, targetable teammate with a mech; otherwise the
            // request is dropped silently.
            if (recipient == sender || recipient.Team != sender.Team || recipient.Mech == null || !recipient.Mech.IsTargetable) return;
            if (recipient.IsHuman || recipient.IsRemotePartyMember || code == 1) return;
            var directedAlly = recipient.Mech.GetComponent<BeaconBot>();
            if (directedAlly == null) return;
            if (code == 2) directedAlly.AlertUntil = Time.time + 10f;
            else if (code == 3 || code == 4 || code == 6)
            {
                // A directed code 6 never expires, while codes 3 and 4 expire after 12 s; the
                // directed bot always takes slot 0.
                directedAlly.Assign(sender, code, 0, code == 6 ? float.PositiveInfinity : Time.time + 12f, null);
                Mode.Announce(sender.Team, recipient.Name + ": " + (code == 6 ? "voy a recuperar balizas" : code == 3 ? "voy a ayudarte" : "cubro tu retaguardia"), code);
            }
            return;
        }
        // Code 6 only works as a directed order.
        if (code == 6) return;
        if (code == 1) return;
        if (code == 5 && !CombatAim.CanMark(marked, sender.Team)) return;
        var all = new List<BeaconBot>();
        foreach (var pilot in Mode.Pilots)
        {
            if (pilot.Team == sender.Team && !pilot.IsHuman && !pilot.IsRemotePartyMember && pilot != sender && pilot.Mech.IsAlive)
            {
                var bot = pilot.Mech.GetComponent<BeaconBot>();
                // A bot already attacking a marked target can be pulled away only by a human or
                // remote party member, not by another bot.
                if (bot != null && (sender.IsHuman || sender.IsRemotePartyMember || !bot.AttackingMarked)) all.Add(bot);
            }
        }
        if (code == 2)
        {
            foreach (var bot in all) bot.AlertUntil = Time.time + 10f;
            Mode.Announce(sender.Team, "Equipo en alerta: vigilando amenazas y cobertura.", 2); return;
        }
        var destination = code == 5 ? marked.transform.position : sender.Mech.transform.position;
        // Sorting by squared distance gives the same order as true distance. With bots at 4, 9 and
        // 20 m, the first two get slots 0 and 1.
        all.Sort((a, b) => (a.transform.position - destination).sqrMagnitude.CompareTo((b.transform.position - destination).sqrMagnitude));
        int fireteam = Mathf.Min(all.Count, 2);
        for (int i = 0; i < fireteam; i++)
        {
            all[i].Assign(sender, code, i, code == 5 ? float.PositiveInfinity : Time.time + 12f, marked);
            Mode.Announce(sender.Team, all[i].Pilot.Name + ": " + (code == 5 ? "atacando objetivo" : code == 3 ? "voy a ayudarte" : "cubro tu retaguardia"), code);
        }
    }
}
