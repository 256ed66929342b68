/*
 * Static events let asset-generation code request behaviours without referencing whoever provides
 * them. Each Request method raises its matching event with its arguments unchanged, and returns
 * without effect when nothing is subscribed. Handlers run synchronously on the caller's thread, in
 * subscription order.
 */
using System;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class EventBridge
    {
        /// <summary>
        /// Subscriptions are static, so a handler stays attached until it is removed explicitly.
        /// </summary>
        public static event Action<GameObject, Vector3> OnNeedHEOAnimation;
        public static event Action<GameObject> OnNeedAlphaAnimation;
        public static event Action<GameObject, string> OnNeedSelectingObject;
        public static event Action<GameObject, MaterialData> OnNeedScroller;
        public static void RequestHEOAnimation(GameObject go, Vector3 rotatePerSec)
        {
            if(OnNeedHEOAnimation == default) return;
            OnNeedHEOAnimation?.Invoke(go, rotatePerSec);
        }
        public static void RequestAlphaAnimation(GameObject go)
        {
            if(OnNeedAlphaAnimation == default) return;
            OnNeedAlphaAnimation?.Invoke(go);
        }
        
        public static void RequestSelectingObject(GameObject go, string path)
        {
            if(OnNeedSelectingObject == default) return;
            OnNeedSelectingObject?.Invoke(go, path);
        }
        
        public static void RequestScroller(GameObject go, MaterialData data)
        {
            if(OnNeedScroller == default) return;
            OnNeedScroller?.Invoke(go, data);
        }
    }
}
