/*
 * Finds, among the ratings parsed out of one node, the leader in each of eight stats, and keeps
 * how many ratings there were. The constructor makes one pass, comparing each rating with the
 * current leader of every stat. The properties only return what that pass chose.
 */
using System.Collections.Generic;
using UnityEngine;

public class ms
{
    private mc kill;
    private mc exp;
    private mc point;
    private mc flag;
    private mc domination;
    private mc nut;
    private mc head;
    private mc assist;
    /// <summary>
    /// Number of ratings seen, including ones that lead no stat.
    /// </summary>
    private int count;

    public ms(ln a)
    {
        List<mc> list = mc.UserRaringFromList(a);
        // With an empty list Count is 0 and every leader property stays null.
        this.count = list.Count;
        foreach (mc current in list)
        {
            // Strict less-than keeps the earliest of tied leaders: for kills 3, 5, 5 the second
            // rating wins and the third does not replace it.
            if (this.kill == null || this.kill.Kill < current.Kill)
            {
                this.kill = current;
            }
            if (this.exp == null || this.exp.Exp < current.Exp)
            {
                this.exp = current;
            }
            if (this.point == null || this.point.ControlPoint < current.ControlPoint)
            {
                this.point = current;
            }
            if (this.flag == null || this.flag.Flag < current.Flag)
            {
                this.flag = current;
            }
            if (this.domination == null || this.domination.Domination < current.Domination)
            {
                this.domination = current;
            }
            if (this.nut == null || this.nut.Nuts < current.Nuts)
            {
                this.nut = current;
            }
            if (this.head == null || this.head.Head < current.Head)
            {
                this.head = current;
            }
            if (this.assist == null || this.assist.Assist < current.Assist)
            {
                this.assist = current;
            }
        }
    }

    public mc Kill
    {
        get { return this.kill; }
    }

    public mc Exp
    {
        get { return this.exp; }
    }

    public mc Point
    {
        get { return this.point; }
    }

    public mc Flag
    {
        get { return this.flag; }
    }

    public mc Domination
    {
        get { return this.domination; }
    }

    public mc Nut
    {
        get { return this.nut; }
    }

    public mc Head
    {
        get { return this.head; }
    }

    public mc Assist
    {
        get { return this.assist; }
    }

    public int Count
    {
        get { return this.count; }
    }
}
