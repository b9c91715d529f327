using System;

namespace AlCompiler
{
    public static class GenerateApp
    {
    }
}
