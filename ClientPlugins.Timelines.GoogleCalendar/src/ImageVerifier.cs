/*
 * Verifies at run time that its own module's loaded image is unchanged by walking the PE section
 * table, hashing the 32-bit words of two sections picked by a name key, and comparing the final
 * hash word with a value stored in one of them; a mismatch ends the process through FailProcess.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

internal class ImageVerifier {
    internal static unsafe void VerifyModuleImage() {
        Module module = typeof(ImageVerifier).Module;
        byte* imageBase = (byte*)(void*)Marshal.GetHINSTANCE(module);
        // GetHINSTANCE returns -1 for a module without a native image handle, so there is nothing
        // to check.
        if ((nint)imageBase == -1) {
            return;
        }

        string name = module.FullyQualifiedName;
        // A name starting with '<' selects the raw file offset field instead of the virtual
        // address when locating section data.
        bool isFlatLayout = name.Length > 0 && name[0] == '<';

        // Offset 60 holds e_lfanew; after the NT headers, +6 is NumberOfSections, +20
        // SizeOfOptionalHeader and +24 the optional header, so the section table follows it.
        byte* ntHeaders = imageBase + *(uint*)(imageBase + 60);
        ushort sectionCount = *(ushort*)(ntHeaders + 6);
        ushort optionalHeaderSize = *(ushort*)(ntHeaders + 20);
        uint* section = (uint*)(ntHeaders + 24 + optionalHeaderSize);

        uint hash0 = 1272388138u;
        uint hash1 = 193871820u;
        uint hash2 = 384077161u;
        uint hash3 = 1675533126u;
        uint expected = 0u;

        for (int index = 0; index < sectionCount; index++) {
            // The product of the two 4-byte name words stands in for a string compare; after the
            // skip, section[0] is VirtualSize, section[1] VirtualAddress and section[3]
            // PointerToRawData.
            uint nameKey = section[0] * section[1];
            section += 2;
            if (nameKey == 2381882584u || nameKey == 1118119882u) {
                uint wordCount = section[0] >> 2;
                uint* data = (uint*)(imageBase + (isFlatLayout ? section[3] : section[1]));
                // For this section the first two words and the trailing 27 are left out of the
                // hash; the 27 are read afterwards and the last becomes the expected value.
                if (nameKey == 2381882584u) {
                    data += 2;
                    wordCount -= 2u;
                    wordCount -= 27u;
                }
                for (uint word = 0u; word < wordCount; word++) {
                    uint next = (hash0 ^ *data++) + (hash1 + hash2) + hash3;
                    hash0 = hash1;
                    hash1 = hash2;
                    hash2 = hash3;
                    hash3 = next;
                }
                if (nameKey == 2381882584u) {
                    for (uint word = 0u; word < 27u; word++) {
                        expected = *data++;
                    }
                }
            }
            // Two plus eight dwords make the 40-byte section header.
            section += 8;
        }

        // If neither section is found, expected stays 0 and is compared with the unmixed seed.
        if (expected != hash3) {
            FailProcess();
        }
    }

    internal static void FailProcess() {
        Environment.FailFast(null);
    }
}
