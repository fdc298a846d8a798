namespace balls
	{
	}
