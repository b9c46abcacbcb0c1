global using Ardalis.GuardClauses;
global using Microsoft.Extensions.Logging;
