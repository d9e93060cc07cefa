// Stands in for Unity (Unity.Entities: blob assets) -- a request from "sim1", not code yet.
//
// FlowFieldMovementSystem (src/FlowFieldMovementSystem.cs) reads the baked flow field, so
// Blobs.cs needs these members (BlobArray and BlobAssetReference are not partial, so they cannot
// be added from this file):
//
//   BlobAssetReference<T>:  public bool IsCreated => root != null;
//                           public ref T Value => ref root.Value;
//   BlobArray<T>:           public ref T this[int index] => ref items[index];
//                           public int Length => items == null ? 0 : items.Length;
//
// Delete this file once they are in.
