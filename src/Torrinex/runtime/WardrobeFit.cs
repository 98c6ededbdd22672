/*
 * Measures how far a clothing piece must move outward along z to clear a body, and picks which
 * bundled bodies each wardrobe item is qualified against. RequiredPush sorts body points into a
 * grid of 0.04 cells by x and y. For each piece point, it checks nearby cells for body points
 * within 0.04 and keeps the largest shortfall. In the standards, a set piece qualifies against its
 * set's head-slot piece, and anything else against all bundled bodies; collections with head-slot
 * items must use bare wearing mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Torrinex
{
    public static class WardrobeClearance
    {
        const float Band = .04f;
        static int Cell(float a)=>Mathf.FloorToInt(a/Band);
        public static float RequiredPush(IReadOnlyList<Vector3> piece,IReadOnlyList<Vector3> body,
                                         float gap,float sway)
        {
            // Each bucket records its highest z, so a bucket that cannot raise the result is
            // skipped without checking its points.
            var buckets=new Dictionary<(int,int),Bucket>();
            foreach(var point in body)
            {
                var key=(Cell(point.x),Cell(point.y));
                if(!buckets.TryGetValue(key,out var bucket))
                    buckets.Add(key,bucket=new Bucket());
                bucket.points.Add(point); bucket.outermost=Mathf.Max(bucket.outermost,point.z);
            }
            float required=0;
            foreach(var point in piece)
                for(int x=Cell(point.x-Band);x<=Cell(point.x+Band);++x)
                    for(int y=Cell(point.y-Band);y<=Cell(point.y+Band);++y)
                    {
                        if(!buckets.TryGetValue((x,y),out var bucket))continue;
                        // Written as a negated comparison so that a NaN result is skipped too.
                        if(!(bucket.outermost+gap+sway-point.z>required))continue;
                        foreach(var c in bucket.points)
                            if(Mathf.Abs(c.x-point.x)<Band && Mathf.Abs(c.y-point.y)<Band)
                                required=Mathf.Max(required,c.z+gap+sway-point.z);
                    }
            // Zero when no body point is near or the piece already clears; never negative.
            return required;
        }
        sealed class Bucket{
            public readonly List<Vector3> points=new List<Vector3>();
            /// <summary>
            /// Starts at negative infinity so the first point added sets it.
            /// </summary>
            public float outermost=float.NegativeInfinity;
        }
    }
    public static class WardrobeFitStandards
    {
        public const string Version="bundled-bodies-v1";
        static readonly string[] bodies={StringTable.BareBody(),StringTable.BodyO(),
                                         StringTable.BodyGB(),StringTable.BodyGF(),
                                         StringTable.BodyGVB(),StringTable.ChildBody()};
        /// <summary>
        /// Returns a copy so callers cannot alter the shared list.
        /// </summary>
        public static string[] Bodies=>(string[])bodies.Clone();
        public static string[] QualificationBodies(Oddment item)=>WardrobeSets.IsSetPiece(item)
            ? new[]{WardrobeSets.Pieces(item).Single(i=>i.slot==StringTable.HeadSlot()).id} : Bodies;
        [Serializable]public sealed class Pair{public string item,outfit;}
        public static Pair[] Cases(IEnumerable<Oddment> items)=>items
            .Where(i=>i.slot==StringTable.OutfitSlot()||i.slot==StringTable.Head()||i.slot==StringTable.Accessory())
            .SelectMany(item=>QualificationBodies(item).Select(body=>new Pair{item=item.id,outfit=body})).ToArray();
        public static void Validate(CollectionData data)
        {
            // Only the wearing and trail formats are checked; other formats pass.
            if(data.format!=CollectionAsset.WearingFormat&&data.format!=CollectionAsset.TrailFormat)return;
            if(data.items.Any(i=>i.slot==StringTable.HeadSlot())&&data.wearingMode!=StringTable.Bare())
                throw new InvalidDataException(StringTable.HeadRequiresBareError());
        }
        public static string[] QualificationBodies(CollectionData data)
        {
            Validate(data);
            // Bare mode qualifies against the collection's own head-slot item only.
            if(data.wearingMode==StringTable.Bare())
                return new[]{CollectionAsset.Item(data.id,StringTable.HeadSlot(),null).id};
            // Applies the head-slot rule to formats that Validate skips.
            if(data.items.Any(i=>i.slot==StringTable.HeadSlot()))
                throw new InvalidDataException(StringTable.HeadSeparateError());
            return Bodies;
        }
    }
}
