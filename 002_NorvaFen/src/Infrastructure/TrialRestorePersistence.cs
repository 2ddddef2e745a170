using System.Data.Common;
using System.Net.Http;
using System.Security.Cryptography;
using NorvaFen.Models;
using Grpc.Core;

namespace NorvaFen.Infrastructure
{
}
