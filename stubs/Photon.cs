// Stand-in for Photon PUN and Realtime (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), not
// the network layer itself: there is no network. The master client flag is set by the host, a room
// item is a copy of the named prefab placed in the scene, and each RPC and room instantiation goes
// to Transport, which records it and prints it.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public static class Transport
    {
        public static readonly List<string> Sent = new List<string>();

        public static void Send(string line)
        {
            Sent.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName;
        public int ActorNumber;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { Others, AllBuffered }

    public class PhotonView : MonoBehaviour
    {
        public Photon.Realtime.Player Owner;
        public int OwnerActorNr { get { return Owner != null ? Owner.ActorNumber : 0; } }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            string[] args = new string[parameters.Length];
            for (int i = 0; i < args.Length; i++)
                args[i] = parameters[i] is byte[] ? "byte[" + ((byte[])parameters[i]).Length + "]" : Convert.ToString(parameters[i]);
            Transport.Send("RPC " + methodName + " to " + target + " on " + gameObject.name + ": " + string.Join(", ", args));
        }
    }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; }

        // A copy of the item prefab with that name, owned by the room; null for an unknown name.
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation)
        {
            foreach (Item prefab in ItemDatabase.Instance.Objects)
            {
                if (prefab.gameObject.name != prefabName) continue;
                GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject, position, rotation);
                go.AddComponent<PhotonView>();
                Transport.Send("InstantiateItemRoom " + prefabName + " at " + position);
                return go;
            }
            return null;
        }
    }
}
