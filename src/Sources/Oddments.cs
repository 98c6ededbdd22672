/*
 * Checks and builds generated collectibles made of simple primitive parts, and loads a remote
 * picture into a UI element. Valid checks the item's fields, its 6 to 40 parts, their vectors and
 * their six-digit colours. Build always returns a root object but only fills it when Valid passes,
 * adding one material per part to OddmentMaterials and a motion component. GiftPicture.Load checks
 * the URL before starting Download, which caps the size at 8 MiB and fits the image inside the
 * element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Global = caa.eei;

namespace Torrinex
{
    [Serializable]
    public sealed class CollectiblePart
    {
        public string shape;
        public string color;               // 6-digit hex
        public float[] position,scale,rotation;
        public float metallic;
    }
    public static class GeneratedCollectible
    {
        /// <summary>
        /// Needs exactly three finite components, each within min and max inclusive. A null array
        /// fails.
        /// </summary>
        static bool InRange(float[] a,float min,float max)=>a!=null&&a.Length==3&&a.All(n=>!float.IsNaN(n)&&!float.IsInfinity(n)&&n>=min&&n<=max);
        public static bool Valid(Oddment i)=>i!=null&&i.recipe==Global.BiU()&&i.slot==Global.aDx()&&string.IsNullOrEmpty(i.prefab)&&string.IsNullOrEmpty(i.model)&&i.variation>=0&&i.variation<=2&&i.parts!=null&&i.parts.Length>=6&&i.parts.Length<=40&&i.parts.All(p=>p!=null&&(p.shape==Global.Biv()||p.shape==Global.BiW()||p.shape==Global.CDv())&&InRange(p.position,-1,1)&&InRange(p.scale,.01f,1)&&InRange(p.rotation,-180,180)&&p.color!=null&&p.color.Length==6&&ColorUtility.TryParseHtmlString(Global.aKM()+p.color,out _)&&!float.IsNaN(p.metallic)&&p.metallic>=0&&p.metallic<=1);
        public static GameObject Build(Oddment item,Transform parent)
        {
            Vector3 ToVector(float[] j) => new Vector3(j[0],j[1],j[2]);
            var root=ShapeKit.Socket(Global.Biu(),parent,Vector3.zero);
            // An invalid item gives an empty root, not null, so callers always get an object back.
            if(!Valid(item))return root.gameObject;
            var Om=root.gameObject.AddComponent<OddmentMaterials>();
            // The parse result is ignored because Valid has already shown this colour parses with
            // the same prefix.
            foreach(var p in item.parts){ColorUtility.TryParseHtmlString(Global.aKM()+p.color,out Color c);
                var m=new Material(Shader.Find(Global.akM()));m.SetColor(Global.a(),c);m.SetFloat(Global.akm(),p.metallic);m.SetFloat(Global.akN(),0.6f);Om.materials.Add(m);
                var o=ShapeKit.Primitive(Global.BiV(),p.shape==Global.Biv()?PrimitiveType.Sphere:p.shape==Global.BiW()?PrimitiveType.Cube:PrimitiveType.Cylinder,root,ToVector(p.position),ToVector(p.scale),m,false);
                // Each part loses every collider that the primitive came with.
                o.transform.localRotation=Quaternion.Euler(ToVector(p.rotation));foreach(var x in o.GetComponents<Collider>())UnityEngine.Object.Destroy(x);
            }
            // Variation 0 maps to kind 0, 1 to kind 2 and 2 to kind 3.
            var Oi=root.gameObject.AddComponent<OddmentMotion>();Oi.kind=(OddmentMotion.Kind)(item.variation==1?2:item.variation==2?3:0);Oi.amplitude=3;Oi.speed=0.65f;
            root.localScale=Vector3.one*0.2f;ShapeKit.Layer(root.gameObject,2);return root.gameObject;
        }
    }
    public sealed class GiftPicture:MonoBehaviour
    {
        Texture2D texture;
        Text status;
        public void Load(string url,Text hint)
        {
            this.status=hint;status.text=Global.Biw();
            // A relative URL, a scheme other than Global.aAT() or embedded user info ends the call
            // here, and the status keeps its first text.
            if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!=Global.aAT()||!string.IsNullOrEmpty(uri.UserInfo))return;
            status.text=Global.nB();StartCoroutine(Download(url));
        }
        IEnumerator Download(string url)
        {
            using var q=UnityWebRequestTexture.GetTexture(url);q.timeout=12;var o=q.SendWebRequest();
            // Aborts once more than 8 × 1024 × 1024 = 8,388,608 bytes arrive during the transfer.
            while(!o.isDone){ if(q.downloadedBytes>8u*1024*1024){q.Abort();status.text=Global.Biw();yield break;} yield return null; }
            // Checks the size again, since the last chunk may arrive after the loop's final check.
            if(q.result!=UnityWebRequest.Result.Success||q.downloadedBytes>8u*1024*1024){status.text=Global.Biw();yield break;}
            texture=DownloadHandlerTexture.GetContent(q);status.gameObject.SetActive(false);var raw=gameObject.AddComponent<RawImage>();raw.texture=texture;raw.raycastTarget=false;
            var rt=(RectTransform)transform;float size=Mathf.Min(rt.rect.width,rt.rect.height),aspect=(float)texture.width/texture.height;
            // With a 100 square and aspect 2 this gives 100×50, and the position shifts by (0,
            // -25).
            rt.sizeDelta=aspect>=1?new Vector2(size,size/aspect):new Vector2(size*aspect,size);rt.anchoredPosition+=new Vector2((size-rt.sizeDelta.x)/2,-(size-rt.sizeDelta.y)/2);
        }
        /// <summary>
        /// The downloaded texture is destroyed together with this component.
        /// </summary>
        void OnDestroy(){if(texture!=null)Destroy(texture);}
    }
}
