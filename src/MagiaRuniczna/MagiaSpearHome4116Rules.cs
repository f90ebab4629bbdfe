/*
 * Yes/no rules for the thrown-spear marker: whether a flagged item may move, when the marker must
 * be cleared, and which return produces an item. SelfTest gathers the names of failed cases into
 * why.
 */
using System.Collections.Generic;
using MagiaRuniczna;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSpearHome4116Rules
    {
    internal static bool MayMove(bool flying, bool dead, bool intoOwnBag, bool stale)
    {
        if(!flying) return true;
        if(dead || intoOwnBag || stale) return true;
        return false;
    }
    internal static bool ClearBecauseGone(bool marked, bool spearInWorld) { return marked && !spearInWorld; }
    internal static bool ClearBecauseDead(bool marked, bool dead) { return marked && dead; }
    /// <summary>
    /// An unmarked spear, or one still in the world, is never cleared here. A NaN or negative age
    /// clears at once; otherwise age 50 against life 45 clears, and age 10 does not.
    /// </summary>
    internal static bool ClearBecauseOld(bool marked, bool spearInWorld, double age, double life)
    {
        if(!marked || spearInWorld) return false;
        if(double.IsNaN(age) || age<0.0) return true;
        return age>=life;
    }
    /// <summary>
    /// Only the first return call (index 1) while the spear is still out produces an item; a second
    /// call does not.
    /// </summary>
    internal static bool MintsOnReturn(bool stillOut, int callIndex) { return stillOut && callIndex==1; }
    internal static bool SelfTest(out string why)
    {
        var b=new List<string>();
        if(MayMove(true,false,false,false)) b.Add("lot blokuje obcy ruch");
        if(!MayMove(true,true,false,false)) b.Add("śmierć puszcza");
        if(!MayMove(true,false,true,false)) b.Add("powrót do plecaka");
        if(!MayMove(true,false,false,true)) b.Add("stary znacznik");
        if(!MayMove(false,false,false,false)) b.Add("bez lotu");
        if(!ClearBecauseGone(true,false) || ClearBecauseGone(true,true) || ClearBecauseGone(false,false)) b.Add("wczytanie");
        if(!ClearBecauseDead(true,true) || ClearBecauseDead(true,false)) b.Add("śmierć");
        if(!ClearBecauseOld(true,false,50,45) || ClearBecauseOld(true,true,50,45) || ClearBecauseOld(true,false,10,45)) b.Add("czas");
        if(!MintsOnReturn(true,1) || MintsOnReturn(true,2) || MintsOnReturn(false,1)) b.Add("drugi powrót");
        why=b.Count==0 ? "znacznik schodzi po wczytaniu, śmierci i czasie; drugi powrót nie tworzy sztuki" : string.Join("; ",b.ToArray());
        return b.Count==0;
    }
    }
}
