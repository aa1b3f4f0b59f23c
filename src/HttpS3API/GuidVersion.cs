/*
 * Declares the same four GUID version values separately, in the HttpS3API namespace.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System;

namespace HttpS3API
{
    public enum GuidVersion
    {
        TimeBased = 0x1,
        Reserved = 0x2,
        NameBased = 0x3,
        Random = 0x4
    }

}
