namespace Unity.Entities { public struct Entity { } }
