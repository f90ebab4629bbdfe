/*
 * Delivers amounts from a source object to players through a queue stored on the source's ZDO and
 * two routed RPCs. The source owner calls Queue to add an entry, then calls Pump repeatedly; Pump
 * re-sends every listed entry at most once per second as an offer to the peer owning the target
 * player. The receiving client checks the offer against the queue, applies it once per sequence
 * number, records a receipt in player custom data and acknowledges what it accepted. The source
 * owner then removes the entry and refunds the unaccepted rest to the source. Credit kinds
 * accumulate in player custom data under a key tied to the source's identity.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wewnętrzna dostawa mocy: właściciel źródła kolejkuje wpisy, a właściciel gracza
    // przyjmuje je i potwierdza; niewykorzystana reszta wraca do źródła.
    internal static class MagiaSupplyDelivery
    {
        /// <summary>
        /// Random stamp kept on the source ZDO. Receipt and credit keys depend on both the ZDOID
        /// and this stamp.
        /// </summary>
        private const string IdentityKey = "mr_supply_identity480";
        /// <summary>
        /// The queue is stored as "seq,player,kind,amount" entries joined by ";".
        /// </summary>
        private const string QueueKey = "mr_supply_pending480";
        /// <summary>
        /// Per-source counter. Each queued entry takes the next value, starting at 1.
        /// </summary>
        private const string SeqKey = "mr_supply_seq480";
        private const string OfferRpc = "MR_SupplyOffer480";
        private const string AckRpc = "MR_SupplyAck480";
        /// <summary>
        /// Per-source earliest unscaled time for the next Pump send.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, float> s_next = new System.Collections.Generic.Dictionary<ZDOID,float>();
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        private static ZRoutedRpc s_rpc;
        /// <summary>
        /// Cache of derived key strings per ZDOID, rebuilt whenever the stamp changes.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID,SourceKeys> s_keys=new System.Collections.Generic.Dictionary<ZDOID,SourceKeys>();

        /// <summary>
        /// Offer treats kinds 0 and 1 as amulet charge and kinds 2 and 3 as credit.
        /// </summary>
        private sealed class Entry { internal long Seq; internal long Player; internal int Kind; internal float Amount; }
        private sealed class SourceKeys { internal string Stamp; internal string Identity; internal string Credit; }
        /// <summary>
        /// Malformed parts, including the single empty part of an empty queue, are dropped, as are
        /// non-positive or non-finite amounts. For example, "3,42,1,2.5;bad" yields one entry.
        /// </summary>
        private static System.Collections.Generic.List<Entry> Read(ZDO z){var r=new System.Collections.Generic.List<Entry>();foreach(string p in z.GetString(QueueKey,"").Split(';')){string[] q=p.Split(',');long sq,pid;int kind;float amount;if(q.Length==4&&long.TryParse(q[0],out sq)&&long.TryParse(q[1],out pid)&&int.TryParse(q[2],out kind)&&float.TryParse(q[3],System.Globalization.NumberStyles.Float,Inv,out amount)&&amount>0f&&MagiaTx.Finite(amount))r.Add(new Entry{Seq=sq,Player=pid,Kind=kind,Amount=amount});}return r;}
        /// <summary>
        /// The "R" format round-trips the float, so Offer's exact equality check on Amount matches
        /// the value Pump sent.
        /// </summary>
        private static void Write(ZDO z,System.Collections.Generic.List<Entry> entries){var v=new System.Collections.Generic.List<string>();foreach(Entry e in entries)v.Add(e.Seq.ToString(Inv)+","+e.Player.ToString(Inv)+","+e.Kind.ToString(Inv)+","+e.Amount.ToString("R",Inv));z.Set(QueueKey,string.Join(";",v.ToArray()));}

        /// <summary>
        /// Handlers are registered once per ZRoutedRpc instance and again whenever that instance
        /// changes.
        /// </summary>
        internal static void Ensure(){if(ZRoutedRpc.instance==null||s_rpc==ZRoutedRpc.instance) return;s_rpc=ZRoutedRpc.instance;s_rpc.Register<ZPackage>(OfferRpc,Offer);s_rpc.Register<ZPackage>(AckRpc,Ack);}
        /// <summary>
        /// Linear search over loaded players. Returns null when the player is not present.
        /// </summary>
        private static Player PlayerFor(long pid){foreach(Player p in Player.GetAllPlayers())if(p!=null&&p.GetPlayerID()==pid)return p;return null;}
        /// <summary>
        /// Returns 0 when no player's ZDO is owned by the peer. That never matches a queued ID,
        /// because Queue rejects 0.
        /// </summary>
        internal static long PlayerIdForPeer(long peer){foreach(Player p in Player.GetAllPlayers()){ZNetView v=p!=null?p.GetComponent<ZNetView>():null;if(v!=null&&v.IsValid()&&v.GetZDO().GetOwner()==peer)return p.GetPlayerID();}return 0;}
        /// <summary>
        /// Returns true for a missing or invalid source as well as for a queued entry with the same
        /// player and kind.
        /// </summary>
        internal static bool Pending(ZNetView source,long pid,int kind){if(source==null||!source.IsValid())return true;foreach(Entry e in Read(source.GetZDO()))if(e.Player==pid&&e.Kind==kind)return true;return false;}
        /// <summary>
        /// Only the source owner may queue: one entry per player and kind, at most 128 entries.
        /// With SeqKey at 4, the new entry gets seq 5. Success clears the throttle, so the next
        /// Pump sends at once.
        /// </summary>
        internal static bool Queue(ZNetView source,long pid,int kind,float amount){if(!MagiaGeboSupply.On||source==null||!source.IsValid()||!source.IsOwner()||pid==0||amount<=0f||!MagiaTx.Finite(amount))return false;ZDO z=source.GetZDO();EnsureIdentity(z);var entries=Read(z);foreach(Entry e in entries)if(e.Player==pid&&e.Kind==kind)return false;if(entries.Count>=128)return false;long seq=z.GetLong(SeqKey,0L);if(seq==long.MaxValue)return false;z.Set(SeqKey,++seq);entries.Add(new Entry{Seq=seq,Player=pid,Kind=kind,Amount=amount});Write(z,entries);s_next.Remove(z.m_uid);return true;}
        /// <summary>
        /// Throttle of one send per source per second of unscaled time. The map is emptied past
        /// 2048 sources, which only resets throttles.
        /// </summary>
        internal static void Pump(ZNetView source){if(!MagiaGeboSupply.On||source==null||!source.IsValid()||!source.IsOwner())return;Ensure();if(s_rpc==null)return;ZDO z=source.GetZDO(),zz=z;EnsureIdentity(zz);string q=zz.GetString(QueueKey,"");if(q.Length==0)return;float next;if(s_next.TryGetValue(zz.m_uid,out next)&&Time.unscaledTime<next)return;if(s_next.Count>2048)s_next.Clear();s_next[zz.m_uid]=Time.unscaledTime+1f;
            // Entries whose player is not loaded stay queued for a later Pump. Listed entries are
            // re-sent each second until an ack removes them.
            foreach(Entry e in Read(zz)){Player p=PlayerFor(e.Player);ZNetView pv=p!=null?p.GetComponent<ZNetView>():null;if(pv==null||!pv.IsValid())continue;ZPackage pkg=new ZPackage();pkg.Write(z.m_uid);pkg.Write(e.Seq);pkg.Write(e.Player);pkg.Write(e.Kind);pkg.Write(e.Amount);s_rpc.InvokeRoutedRPC(pv.GetZDO().GetOwner(),OfferRpc,pkg);}
        }
        /// <summary>
        /// Called only from paths that have confirmed ZDO ownership.
        /// </summary>
        private static void EnsureIdentity(ZDO z){
            // Nadaje źródłu stałą tożsamość, jeśli jeszcze jej nie ma.
            if(z.GetString(IdentityKey,"").Length==0)
                z.Set(IdentityKey,System.Guid.NewGuid().ToString("N"));
        }
        /// <summary>
        /// Keys are rebuilt when the stamp read from the ZDO differs from the cached one, so a
        /// stamp arriving later replaces keys built without it.
        /// </summary>
        private static SourceKeys Keys(ZDOID source){
            ZDO z=ZDOMan.instance!=null?ZDOMan.instance.GetZDO(source):null;
            string stamp="";
            if(z!=null){
                GameObject go=ZNetScene.instance!=null?ZNetScene.instance.FindInstance(source):null;
                ZNetView nv=go!=null?go.GetComponent<ZNetView>():null;
                if(nv!=null&&nv.IsValid()&&nv.IsOwner())EnsureIdentity(z);
                // Tożsamością jest ZDOID źródła wraz z jego stemplem.
                stamp=z.GetString(IdentityKey,"");
            }
            SourceKeys k;if(s_keys.TryGetValue(source,out k)&&k.Stamp==stamp)return k;if(s_keys.Count>2048)s_keys.Clear();
            // A ZDOID whose text is X with stamp S gives identity X_S. A ZDO that cannot be found
            // gives X alone.
            string id=source.ToString()+(z!=null?"_"+stamp:"");
            k=new SourceKeys{Stamp=stamp,Identity=id,Credit="MR_credit480_"+id};
            s_keys[source]=k;return k;
        }
        private static string Identity(ZDOID source){return Keys(source).Identity;}
        /// <summary>
        /// One receipt per source identity and kind.
        /// </summary>
        private static string ReceiptKey(ZDOID source,int kind){return "MR_supply480_"+Identity(source)+"_"+kind.ToString(Inv);}

        /// <summary>
        /// Accepted only if the local player is the target, the sender owns the source ZDO, and the
        /// exact entry is still listed in the synced queue.
        /// </summary>
        private static void Offer(long sender,ZPackage pkg){try{ZDOID sourceUid=pkg.ReadZDOID();long seq,pid;int kind;float amount;seq=pkg.ReadLong();pid=pkg.ReadLong();kind=pkg.ReadInt();amount=pkg.ReadSingle();Player me=Player.m_localPlayer;ZDO source=ZDOMan.instance!=null?ZDOMan.instance.GetZDO(sourceUid):null;if(me==null||me.GetPlayerID()!=pid||source==null||source.GetOwner()!=sender||amount<=0f||!MagiaTx.Finite(amount))return;bool listed=false;foreach(Entry e in Read(source))if(e.Seq==seq&&e.Player==pid&&e.Kind==kind&&e.Amount==amount){listed=true;break;}if(!listed)return;
            // The receipt holds the last applied seq and the amount accepted for it. Without a
            // receipt these start at -1 and 0.
            string receiptKey=ReceiptKey(sourceUid,kind);long prevSeq=-1;float accepted=0f;string prev;if(me.m_customData.TryGetValue(receiptKey,out prev)){string[] q=prev.Split(',');if(q.Length==2){long.TryParse(q[0],out prevSeq);float.TryParse(q[1],System.Globalization.NumberStyles.Float,Inv,out accepted);}}
            // Older sequence numbers are dropped without an ack.
            if(seq<prevSeq)return;
            // An offer with the receipt's seq is a resend: nothing is applied again, and the
            // stored accepted amount is acknowledged. Kinds outside 0 to 3 get neither a receipt
            // nor an ack.
            if(seq!=prevSeq){if(kind==0)accepted=MagiaAmuletCharge.ReceiveCarry(amount);else if(kind==1)accepted=MagiaAmuletCharge.ReceiveWorn(amount);else if(kind==2||kind==3){AddCredit(sourceUid,amount);accepted=amount;}else return;me.m_customData[receiptKey]=seq.ToString(Inv)+","+accepted.ToString("R",Inv);}
            ZPackage ack=new ZPackage();ack.Write(sourceUid);ack.Write(seq);ack.Write(pid);ack.Write(kind);ack.Write(accepted);s_rpc.InvokeRoutedRPC(sender,AckRpc,ack);
        }catch(System.Exception ex){MagiaLog.Site("SupplyDelivery.Offer",ex);}}
        /// <summary>
        /// Acts only on the source owner and only for an ack from the peer owning that player. An
        /// accepted amount above the entry's amount is ignored. For an entry of 10 with 7 accepted,
        /// the entry is removed and 3 is refunded.
        /// </summary>
        private static void Ack(long sender,ZPackage pkg){try{ZDOID sourceUid=pkg.ReadZDOID();long seq,pid;int kind;float accepted;seq=pkg.ReadLong();pid=pkg.ReadLong();kind=pkg.ReadInt();accepted=pkg.ReadSingle();GameObject go=ZNetScene.instance!=null?ZNetScene.instance.FindInstance(sourceUid):null;ZNetView v=go!=null?go.GetComponent<ZNetView>():null;if(v==null||!v.IsValid()||!v.IsOwner()||PlayerIdForPeer(sender)!=pid||accepted<0f||!MagiaTx.Finite(accepted))return;var entries=Read(v.GetZDO());for(int i=0;i<entries.Count;i++){Entry e=entries[i];if(e.Seq==seq&&e.Player==pid&&e.Kind==kind&&accepted<=e.Amount){entries.RemoveAt(i);Write(v.GetZDO(),entries);Refund(sourceUid,e.Amount-accepted);break;}}}catch(System.Exception ex){MagiaLog.Site("SupplyDelivery.Ack",ex);}}
        /// <summary>
        /// The rest goes to a GeboZone's poured total, or else to a pillar's return request.
        /// Nothing happens if the source is not loaded.
        /// </summary>
        internal static void Refund(ZDOID source,float amount){if(amount<=0f||!MagiaTx.Finite(amount))return;GameObject go=ZNetScene.instance!=null?ZNetScene.instance.FindInstance(source):null;if(go==null)return;RuneOfGebo.GeboZone z=go.GetComponent<RuneOfGebo.GeboZone>();if(z!=null){z.AddPoured(amount);return;}MagiaPillarPiece p=go.GetComponent<MagiaPillarPiece>();if(p!=null)p.RequestReturn(amount);}
        private static string CreditKey(ZDOID source){return Keys(source).Credit;}
        /// <summary>
        /// Unparsable, non-positive or non-finite stored values read as 0.
        /// </summary>
        internal static float Credit(ZDOID source){Player p=Player.m_localPlayer;string s;float v;if(p==null||!p.m_customData.TryGetValue(CreditKey(source),out s)||!float.TryParse(s,System.Globalization.NumberStyles.Float,Inv,out v)||v<=0f||!MagiaTx.Finite(v))return 0f;return v;}
        /// <summary>
        /// Zero or invalid values remove the key instead of storing it.
        /// </summary>
        internal static void SetCredit(ZDOID source,float value){Player p=Player.m_localPlayer;if(p==null)return;if(value>0f&&MagiaTx.Finite(value))p.m_customData[CreditKey(source)]=value.ToString("R",Inv);else p.m_customData.Remove(CreditKey(source));}
        /// <summary>
        /// Adds to the current credit, treating a missing credit as 0.
        /// </summary>
        internal static void RestoreCredit(ZDOID source,float amount){if(amount>0f&&MagiaTx.Finite(amount))SetCredit(source,Credit(source)+amount);}
        private static void AddCredit(ZDOID source,float amount){RestoreCredit(source,amount);}
    }
}
