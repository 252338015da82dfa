using System.Security.Cryptography;

namespace Stimmig;
