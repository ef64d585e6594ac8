/* Adds two numbers,
   and prints the sum. */
int add(int a, int b)
{
	return a + b; // the sum
}

int main(void)
{
	int values[2] = { 1, 2 };
	printf("%d\n", add(values[0], values[1]));
	return 0;
}
