namespace Renvivo.Licensing.Domain;
