/*
 * Answers clients' hello RPCs on the server with a policy reply. Each Update registers the hello
 * handler on each ready, connected peer and unregisters peers that left; a new ZNet instance drops
 * every registration. A hello with a 32-character nonce records the nonce and whether its version
 * is 1, and gets a reply carrying 1, the nonce and whether the peer is compatible and an admin.
 * While a nonce is recorded, the reply is repeated every two seconds. The constructor flag picks
 * one of two pairs of RPC names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ValheimAdminTool.Protocol {
    internal sealed class ServerPolicyEndpoint {
        private readonly string hello; private readonly string reply;
        private readonly Dictionary<ZRpc, Subscription> peers=new Dictionary<ZRpc,Subscription>();
        private ZNet? network;
        internal ServerPolicyEndpoint(bool guard){hello=guard?"VAT_GuardHello_v1":"VAT_ToolsHello_v1";reply=guard?"VAT_GuardPolicy_v1":"VAT_ToolsPolicy_v1";}
        internal void Update(){
            // A changed or vanished ZNet instance invalidates the stored peers, so they are
            // dropped before tracking the new one.
            if(network!=ZNet.instance){Dispose();network=ZNet.instance;}
            if(network==null||!network.IsServer())return;
            var connected=new HashSet<ZRpc>(network.GetPeers().Where(p=>p.IsReady()&&p.m_rpc.IsConnected()).Select(p=>p.m_rpc));
            foreach(var rpc in peers.Keys.Where(rpc=>!connected.Contains(rpc)).ToArray()){rpc.Unregister(hello);peers.Remove(rpc);}
            // The reply is resent once NextReply passes, which Reply sets to two seconds ahead.
            foreach(var rpc in connected){ if(!peers.TryGetValue(rpc,out var st)){st=new Subscription();peers.Add(rpc,st);rpc.Register<int,string>(hello,OnHello);} if(st.Nonce.Length>0&&UnityEngine.Time.unscaledTime>=st.NextReply)Reply(rpc,st); }
        }
        private void OnHello(ZRpc rpc,int version,string nonce){if(ZNet.instance==null||!ZNet.instance.IsServer()||!peers.TryGetValue(rpc,out var st)||nonce==null||nonce.Length!=32)return;var peer=ZNet.instance.GetPeers().FirstOrDefault(p=>p.m_rpc==rpc);if(peer==null||!peer.IsReady())return;
            // The same nonce within two seconds is ignored; a different nonce is answered at once.
            if(st.Nonce==nonce&&UnityEngine.Time.unscaledTime<st.NextReply)return;
            st.Nonce=nonce;st.Compatible=version==1;Reply(rpc,st);}
        /// <summary>
        /// Admin status is checked at every reply, so a change shows up in the next one.
        /// </summary>
        private void Reply(ZRpc rpc,Subscription st){st.NextReply=UnityEngine.Time.unscaledTime+2f;rpc.Invoke(reply,new object[]{1,st.Nonce,st.Compatible&&IsAdmin(rpc)});}
        /// <summary>
        /// Admin status comes from the server's admin check on the peer socket's host name; unready
        /// or disconnected peers are never admins.
        /// </summary>
        internal static bool IsAdmin(ZRpc? rpc){var net=ZNet.instance;if(net==null||!net.IsServer()||rpc==null||!rpc.IsConnected())return false;var peer=net.GetPeers().FirstOrDefault(p=>p.m_rpc==rpc);return peer!=null&&peer.IsReady()&&net.IsAdmin(peer.m_socket.GetHostName());}
        internal void Dispose(){foreach(var rpc in peers.Keys)rpc.Unregister(hello);peers.Clear();network=null;}
        private sealed class Subscription{internal string Nonce=string.Empty;internal bool Compatible;internal float NextReply;}
    }
}
