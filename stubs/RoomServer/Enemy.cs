// Stands in for the game's Enemy.EnemyStats: the state table the game builds for a player that others see,
// with the player's profile under key 96 (name 242, user 241) and the team under 239.
using System.Collections;

static class Enemy
{
    public static Hashtable EnemyStats(string name, int userId)
    {
        Hashtable profile = new Hashtable();
        profile[(byte)242] = name;
        profile[(byte)241] = userId;
        Hashtable h = new Hashtable();
        h[(byte)96] = profile;
        h[(byte)239] = (short)-1;
        return h;
    }
}
