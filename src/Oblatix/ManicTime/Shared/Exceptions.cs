namespace Oblatix.ManicTime.Shared;

/// <summary>
/// What a request names does not exist; a request answers it with 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// The operation cannot run on what it was given; a request answers it with 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
