namespace RendaLia.Http.Session;

/// <summary>
/// Provides a list of hash algorithms used for signing JSON Web Tokens (JWT).
/// </summary>
/// <remarks>
/// Use this enumeration to specify which algorithm should be applied when generating or validating the signature
/// of a JWT.
/// </remarks>
public enum JwtHashAlgorithm
{
    /// <summary>
    /// Names follow the JWT alg values: HMAC with SHA-256, SHA-384 or SHA-512.
    /// </summary>
    HS256,
    HS384,
    HS512
}
